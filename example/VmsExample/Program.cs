/*
 * Wires the client's events to one window: connection loss shows in the title and the first
 * channel update chooses the video.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Vms.Client;
using Vms.Controls;

namespace VmsExample
{
    /// <summary>
    /// The library's example: connects to a server and shows the live video of its first channel;
    /// dragging the mouse over the video turns that channel's camera.
    /// Arguments: host port user password.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: VmsExample host port user password");
                return;
            }
            var form = new Form { Text = "Connecting…", ClientSize = new System.Drawing.Size(640, 360) };
            var presenter = new VideoPresenter { Dock = DockStyle.Fill, PanTiltEnabled = true };
            form.Controls.Add(presenter);
            IVmsClient client = null;
            IChannel shown = null;

            form.Load += (s, e) =>
            {
                // Created in Load, when the UI thread's SynchronizationContext exists, so the
                // client is given the window's context.
                client = VmsClientFactory.Create(SynchronizationContext.Current);
                client.Host = args[0];
                // A non-numeric port makes int.Parse throw inside Load.
                client.Port = int.Parse(args[1]);
                client.User = args[2];
                client.Password = args[3];
                client.NotificationDisconnected += (sender, d) => form.Text = $"Disconnected: {d.Reason}";
                client.ChannelsUpdated += (sender, c) =>
                {
                    // Only the first non-empty update picks a channel, the one with the lowest
                    // key; later updates never switch it.
                    if (shown != null || c.Values.Count == 0)
                        return;
                    shown = c.Values.OrderBy(channel => channel.Key).First().Value;
                    form.Text = shown.Title;
                    var source = shown.CreateVideoSource();
                    presenter.VideoSource = source;
                    source.StartLive();
                };
                client.BeginConnect();
            };
            presenter.PanTiltChanged += async (s, e) =>
            {
                // Pan and tilt from the drag are sent only when a channel is shown and reports
                // CanPanTilt.
                if (shown != null && shown.CanPanTilt)
                    await shown.RotateAsync(e.Pan, e.Tilt);
            };
            // client is still null if the window closes before Load has run, hence the null check.
            form.FormClosed += (s, e) => client?.Terminate();
            Application.Run(form);
        }
    }
}
