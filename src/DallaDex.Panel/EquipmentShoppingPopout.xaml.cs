/*
 * Tool window over a mining loadout view model that restores its position when built and saves it
 * after dragging or closing.
 */
using System.Windows;
using System.Windows.Input;
using DallaDex.Panel.Helpers;
using DallaDex.Panel.ViewModels;

namespace DallaDex.Panel;

public partial class EquipmentShoppingPopout : Window
{
    public EquipmentShoppingPopout(MiningLoadoutViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        if (!WindowPlacement.Restore("EquipmentShoppingPopout", this))
        {
            // The primary work area in device-independent units; a 1920-wide one gives Left 1440.
            var r = SystemParameters.WorkArea;
            Left = r.Width * 0.75; Top = 80;
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove returns once the mouse is released, so the save records where the window was
        // dropped.
        if (e.ClickCount == 1) { DragMove(); WindowPlacement.Save("EquipmentShoppingPopout", this); }
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        WindowPlacement.Save("EquipmentShoppingPopout", this);
        // Hiding, unlike closing, leaves this window able to be shown again.
        Hide();
    }
}
