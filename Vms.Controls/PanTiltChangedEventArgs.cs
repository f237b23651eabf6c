/*
 * Event data raised by VideoPresenter.PanTiltChanged, carrying the pan and tilt values that
 * PanTilt computes, each clamped to -1..1.
 */
namespace Vms.Controls
{
    using System;

    public class PanTiltChangedEventArgs : EventArgs
    {
        public float Pan { get; set; }
        public float Tilt { get; set; }

        public override string ToString()
        {
            return base.ToString() + string.Format(": Pan = {0}, Tilt = {1}", Pan, Tilt);
        }    
    }
}
