/*
 * Relays points-earned notifications: TriggerPointsAnimation raises PointsGained synchronously to
 * current subscribers with the amount and source, and does nothing when none are attached.
 */
using System;

namespace NortaVan.Services
{
    public class PointsAnimationService
    {
        public event EventHandler<PointsGainedEventArgs> PointsGained;

        public void TriggerPointsAnimation(int points, string source)
        {
            PointsGained?.Invoke(this, new PointsGainedEventArgs
            {
                Points = points,
                Source = source
            });
        }

        public class PointsGainedEventArgs : EventArgs
        {
            public int Points { get; set; }
            public string Source { get; set; } = "";
        }
    }
}
