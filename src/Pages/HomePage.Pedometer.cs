/*
 * Starts step tracking on the home page if a pedometer exists and reports support, clearing the
 * day's counters first.
 */
using Microsoft.Maui.Devices;
using Plugin.Maui.Pedometer;
using Microsoft.Maui.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;

namespace NortaVan.Pages;

public partial class HomePage : ContentPage
{
    private async void InitializePedometerAsync()
    {
        try
        {
            // With no pedometer or no support, nothing is reset or subscribed.
            if (_pedometer != null && _pedometer.IsSupported)
            {
                // The counters are cleared before the handler is attached and started, so the
                // first reading sees reset state.
                _baselineSteps = null;
                _lastStepCountDate = DateTime.Now;
                _todaySteps = 0;
                
                _pedometer.ReadingChanged += OnStepCountChanged;
                _pedometer.Start();
            }
        }
        catch (Exception)
        {
            // Handle error silently
        }
    }
}
