/*
 * Picks a device for the user and lets them configure it before it is used. When exactly one
 * hardware type is available, it is created directly; otherwise a device-selection dialog is shown
 * with its name field hidden. Either path then goes through AskSetupOptions, and a null result
 * means the user cancelled at one of the two steps.
 */
using NortaRio.Contracts.Devices;
using NortaRio.Devices;
using NortaRio.Services;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace NortaRio.Utils.Extensions
{
    public static class HardwareFactoryExtensions
    {
        public static async Task<IAbyssDevice?> PromptUserForHardware()
        {
            IAbyssDevice defaultDevice;
            // With a single hardware choice the picker is skipped, and its Item1 is passed to
            // GetHardware together with a freshly generated GUID string.
            if (HardwareFactory.AvailableHardware.Count == 1)
            {
                defaultDevice = HardwareFactory.GetHardware(HardwareFactory.AvailableHardware[0].Item1, Guid.NewGuid().ToString());
            }
            else
            {
                // Avalonia dialogs must be built and shown on the UI thread, so this runs inside
                // InvokeAsync and the caller awaits the dialog's result from any thread.
                var result = await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    SelectDeviceDialog dialog = new();
                    dialog.HideNameField();
                    return await DialogService.ShowDialogAsync<SelectDeviceResult?>(dialog);
                });

                // A dismissed dialog, or a result without a device, returns null without opening
                // the setup dialog.
                if (result == null || result.Device == null)
                    return null;

                defaultDevice = result.Device;
            }

            return await AskSetupOptions(defaultDevice) ? defaultDevice : null;
        }

        /// <summary>
        /// Opens the setup dialog for <paramref name="device"/> when it has options worth configuring.
        /// </summary>
        /// <returns>Whether the device is ready to be used; false means the user backed out of the dialog.</returns>
        public static async Task<bool> AskSetupOptions(this IAbyssDevice device)
        {
            // A null device yields false, and a device with no setup options yields true without
            // showing any dialog.
            if (device == null || device.SetupOptions.Count == 0)
                return device != null;

            return await Dispatcher.UIThread.InvokeAsync(async () =>
                await DialogService.ShowDialogAsync<bool>(new DeviceSetupDialog(device)));
        }
    }
}
