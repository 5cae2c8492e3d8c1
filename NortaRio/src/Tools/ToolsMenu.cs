using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NortaRio.Logging;
using NortaRio.Utils;
using Avalonia.Controls;

namespace NortaRio.Tools
{
    /// <summary>
    /// Adds tool items to the native top-level window's Tools menu.
    /// </summary>
    public static class ToolsMenu
    {
        /// <summary>
        /// Top-level menu header the tool items go under.
        /// </summary>
        public const string Header = "Tools";

        /// <summary>
        /// Adds an item per tool under the given window's Tools menu; <paramref name="host"/> is
        /// resolved at click time so it reflects whichever song is current then.
        /// </summary>
        public static void Attach(TopLevel window, IEnumerable<ITool> tools, Func<IToolHost> host)
        {
            // Nothing is added unless the window already has a top-level menu item headed exactly
            // "Tools".
            var root = NativeMenu.GetMenu(window)?.Items.OfType<NativeMenuItem>().FirstOrDefault(i => i.Header == Header);
            if (root == null)
                return;

            // The submenu is created once and reused, so items from repeated Attach calls
            // accumulate rather than replace.
            root.Menu ??= new NativeMenu();
            foreach (var tool in tools)
            {
                var item = new NativeMenuItem
                {
                    Header = tool.MenuHeader,
                    ToolTip = tool.Description
                };

                // The host is resolved per click, not at attach time; the async void handler
                // relies on OpenAsync catching every exception.
                item.Click += async (_, _) => await OpenAsync(tool, host(), tool.OpenAsync);
                root.Menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Stops playback and opens/activates the tool, containing failures to a snackbar so a tool
        /// that dies in its async setup can't take the whole app down.
        /// </summary>
        public static async Task OpenAsync(ITool tool, IToolHost host, Func<IToolHost, Task> open)
        {
            try
            {
                // Playback is stopped before opening so the tool starts from a still cursor; a
                // failure here is caught like an open failure.
                host.StopPlayback();
                await open(host);
            }
            catch (Exception exception)
            {
                LoggingService.GetLogger().Error(exception, "Tool {Tool} failed", tool.Id);
                // The snackbar may be absent, in which case the failure is only logged.
                WindowUtils.Snackbar?.Show($"{tool.MenuHeader} ran into a problem. If it keeps happening, please contact support.", TimeSpan.FromSeconds(10));
            }
        }
    }
}
