/*
 * Plain settable container for one video's details; nothing validates or links its values.
 */
namespace NortaVan.Pages;

public class VideoData
{
    public string videoUrl { get; set; }
    public string videoId { get; set; }
    public string videoTitle { get; set; }
    public string duration { get; set; }
    public bool hasQuestions { get; set; }
}
