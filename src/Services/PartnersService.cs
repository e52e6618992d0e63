/*
 * Wraps the partner and reward HTTP endpoints under the configured API base URL and sends every
 * request through one shared HttpClient. Response bodies are deserialized case-insensitively into
 * the model types. Failures come back as values rather than exceptions. The three read methods
 * return null on a non-success status, a JSON null body or any exception. VerifyPartnerCodeAsync
 * and AppRedeemAsync always return a result object whose Valid or Success flag is false on
 * failure, with a message taken from the server or from the exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NortaVan.Models;

namespace NortaVan.Services
{
    public class PartnersService
    {
        /// <summary>
        /// Read once per instance when it is constructed; each route is appended after a slash,
        /// e.g. a base of X gives X/Partners.
        /// </summary>
        private readonly string _baseUrl = ApiConfig.ApiUrl;
        /// <summary>
        /// Static, so all instances share one client and its connection pool instead of opening
        /// sockets per instance.
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Runs once before first use, so the 30-second timeout and User-Agent header apply to
        /// every request; a timeout surfaces as an exception that the methods' catch blocks turn
        /// into null or a failed result.
        /// </summary>
        static PartnersService()
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "NortaVan/1.0");
        }

        public PartnersService()
        {
        }

        /// <summary>
        /// Get all partners with their rewards and user's points
        /// </summary>
        public async Task<PartnerRewardsResponse> GetAllRewardsWithPointsAsync(int userId)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/PartnerRewards/all-with-points/{userId}");

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<PartnerRewardsResponse>(content, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }

                // A non-success status gives the same null as a network failure, so callers cannot
                // tell the two apart.
                return null;
            }
            catch (Exception ex)
            {
                // Also covers malformed JSON, since the JsonException is thrown inside this try.
                return null;
            }
        }

        /// <summary>
        /// Get available rewards for user
        /// </summary>
        public async Task<List<PartnerReward>> GetAvailableRewardsForUserAsync(int userId)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/PartnerRewards/available-for-user/{userId}");

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // Deserializing to object yields a boxed JsonElement (null for a JSON null),
                    // which the cast below relies on.
                    object? data = JsonSerializer.Deserialize<object>(content);

                    // A body of JSON null deserializes to null and falls through to the null
                    // return.
                    if (data != null)
                    {
                        // The body must be a JSON object with an availableRewards property. A
                        // missing property or a non-object root makes GetProperty throw, and the
                        // catch then returns null. The property is re-serialized so it can be
                        // parsed as a typed list.
                        var rewardsJson = JsonSerializer.Serialize(((JsonElement)data).GetProperty("availableRewards"));
                        return JsonSerializer.Deserialize<List<PartnerReward>>(rewardsJson, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Get all partners
        /// </summary>
        public async Task<List<Partner>> GetPartnersAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/Partners");

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<List<Partner>>(content, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }

        public async Task<VerifyCodeResult> VerifyPartnerCodeAsync(string code)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/Partners/verify-code/{code}");
                // The body is read whatever the status, so an error response shaped like
                // VerifyCodeResult still passes its Valid and Message through.
                var content = await response.Content.ReadAsStringAsync();

                var result = JsonSerializer.Deserialize<VerifyCodeResult>(content, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Used when the body is the JSON literal null.
                return result ?? new VerifyCodeResult { Valid = false, Message = "خطأ في التحقق" };
            }
            catch (Exception ex)
            {
                // Exceptions such as timeouts or a non-JSON body become an invalid result carrying
                // their message.
                return new VerifyCodeResult { Valid = false, Message = ex.Message };
            }
        }

        public async Task<RedeemResult> AppRedeemAsync(int partnerId, int userId, int rewardId)
        {
            try
            {
                // Default options keep the anonymous property names as written, e.g. userId 5 and
                // rewardId 12 give {"userId":5,"rewardId":12}; partnerId goes in the route
                // instead.
                var json = JsonSerializer.Serialize(new { userId, rewardId });
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/Partners/{partnerId}/app-redeem", content);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var success = JsonSerializer.Deserialize<RedeemSuccessResponse>(responseContent, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    // A success body without RemainingPoints, or one that is JSON null, reports 0
                    // remaining points.
                    return new RedeemResult
                    {
                        Success = true,
                        Message = success?.Message ?? "تم بنجاح",
                        RemainingPoints = success?.RemainingPoints ?? 0
                    };
                }
                else
                {
                    // If the error body is not JSON, the JsonException is caught below and its
                    // text becomes the message.
                    var error = JsonSerializer.Deserialize<ErrorResponse>(responseContent, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return new RedeemResult
                    {
                        Success = false,
                        Message = error?.Message ?? "فشل الاسترداد"
                    };
                }
            }
            catch (Exception ex)
            {
                return new RedeemResult { Success = false, Message = ex.Message };
            }
        }
    }

    /// <summary>
    /// RemainingPoints is only set on the success path; failed results leave it at 0.
    /// </summary>
    public class RedeemResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int RemainingPoints { get; set; }
    }

    public class RedeemSuccessResponse
    {
        public string Message { get; set; }
        public string RewardName { get; set; }
        public int PointsDeducted { get; set; }
        public int RemainingPoints { get; set; }
    }

    public class ErrorResponse
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// PartnerId and PartnerName are filled only from the server body; the fallback results set
    /// just Valid and Message.
    /// </summary>
    public class VerifyCodeResult
    {
        public bool Valid { get; set; }
        public int PartnerId { get; set; }
        public string PartnerName { get; set; }
        public string Message { get; set; }
    }
}
