/*
 * Edits one DMX output's name, channel slot and colour inside the dialog host named "DialogHost".
 * It reports the outcome as a DMXSettingsModalResult. XAML binds to the modal's own properties,
 * and the edited values are copied onto the DMXInfo only when OK passes the slot check. The slot
 * check runs three times: when the modal opens, whenever the slot spinner changes, and again on
 * OK. It compares the slot against the slots supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DialogHostAvalonia;
using NortaRio.Utils.Extensions;
using AvaloniaDialogs.Views;
using NortaRio.Utils;
using NortaRio.Contracts.Devices.Outputs;

namespace NortaRio;

public partial class DMXSettingsModal : UserControl
{
    public DMXInfo? Output { get; set; }
    public string? OutputName { get; set; }
    public int Slot { get; set; }
    public Color RenderColor { get; set; }

    private readonly bool withRemoveButton;
    /// <summary>
    /// Defaults to empty, so when no used slots are given, any slot passes the check.
    /// </summary>
    private IEnumerable<int> usedSlots = [];

    /// <summary>
    /// Design-time constructor: it uses sample data and shows the remove button.
    /// </summary>
    public DMXSettingsModal() : this(DesignData.DmxOutput, true)
    {
    }

    public DMXSettingsModal(DMXInfo outputInfo, bool showRemoveButton = false, IEnumerable<int>? usedSlots = null)
    {
        // Makes XAML bindings resolve against this control's properties.
        DataContext = this;
        Output = outputInfo;
        withRemoveButton = showRemoveButton;
        OutputName = outputInfo.Name;
        Slot = outputInfo.Slot;
        if (usedSlots is not null)
        {
            this.usedSlots = usedSlots;
        }
        // Avalonia's Color.Parse throws if the output's colour string cannot be parsed.
        RenderColor = Color.Parse(Output!.Color);

        // Must run before Verify, which writes to SlotErrorMsg, a control created here.
        InitializeComponent(true);
        Verify();

        // Shows only one of the two buttons: delete when editing an existing output, DMX creator
        // otherwise.
        if (withRemoveButton)
        {
            DeleteBtn.IsVisible = true;
        }
        else
        {
            DmxCreatorBtn.IsVisible = true;
        }

        // Focus is deferred to Loaded, so the caret lands after the existing text.
        Loaded += (s, e) =>
        {
            InputBox.Focus();
            InputBox.CaretIndex = InputBox.Text?.Length ?? 0;
        };
    }

    /// <summary>
    /// Suggests the first free slot after the highest one in usedSlots, wrapping round to 1 past
    /// 512. Example: [7, 1, 2] gives 8.
    /// </summary>
    public DMXSettingsModal(IEnumerable<int> usedSlots) : this(new DMXInfo("DMX Output", FreeSlotAfter(usedSlots), "#FF6000"), usedSlots: usedSlots)
    {
    }

    private static int FreeSlotAfter(IEnumerable<int> usedSlots)
    {
        // With no used slots, last is 0 and the result is 1.
        int last = usedSlots.DefaultIfEmpty(0).Max();
        // Walks all 512 slots once, starting just after last; if every slot is taken, it falls
        // back to 1.
        return Enumerable.Range(0, 512).Select(i => (last + i) % 512 + 1).FirstOrDefault(s => !usedSlots.Contains(s), 1);
    }

    /// <summary>
    /// Declining the confirmation still closes the modal, with no flags set.
    /// </summary>
    private async void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        if (await new TwofoldDialog
            {
                Message = "Area you sure you want to remove this DMX Channel? This action cannot be undone",
                PositiveText = "Yes",
                NegativeText = "No"
            }.ShowAsync() is { HasValue: true, Value: true })
        {
            DialogHost.Close("DialogHost", new DMXSettingsModalResult(false) { Remove = true });
        }
        else
        {
            DialogHost.Close("DialogHost", new DMXSettingsModalResult(false));

        }
    }

    private void OnDmxCreatorClick(object sender, RoutedEventArgs e)
    {
        DialogHost.Close("DialogHost", new DMXSettingsModalResult(false) { OpenDmxCreator = true });
    }

    /// <summary>
    /// Called only after Verify succeeds, so Output is left untouched on cancel, close or a failed
    /// check.
    /// </summary>
    private void SaveBeforeClose()
    {
        Output!.Color = RenderColor.ToHex();
        Output!.Name = OutputName;
        Output!.Slot = Slot;
    }

    private bool Verify(int? newValue = null)
    {
        // Uses the spinner's incoming value when given, because Slot may still hold the previous
        // one.
        int toVerify = newValue ?? Slot;
        if (usedSlots.Contains(toVerify))
        {
            SlotErrorMsg.Text = $"DMX Channel already used";
            SlotErrorMsg.IsVisible = true;
            return false;
        }

        SlotErrorMsg.IsVisible = false;
        return true;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // A taken slot keeps the modal open with the error shown.
        if (Verify())
        {
            SaveBeforeClose();
            DialogHost.Close("DialogHost", new DMXSettingsModalResult(true));
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogHost.Close("DialogHost", new DMXSettingsModalResult(false));
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        DialogHost.Close("DialogHost", new DMXSettingsModalResult(false));
    }

    private void OnSlotValueChange(object? sender, NumericUpDownValueChangedEventArgs e)
    {
        // A null value falls back to the current Slot inside Verify.
        Verify((int?)e.NewValue);
    }
}
