using System.Windows;
using System.Windows.Media;

namespace RalveLix;

/// <summary>
/// Light and dark theme: replaces the application brushes that the windows use through
/// DynamicResource, so every window follows the change at once.
/// </summary>
internal static class TemaAplicativo
{
    internal static bool EscuroAtivo { get; private set; }

    internal static void Aplicar(bool escuro)
    {
        ResourceDictionary recursos = Application.Current.Resources;
        recursos["WindowBackgroundBrush"] = CriarBrush(escuro ? "#FF1E1E1E" : "#FFFFFFFF");
        recursos["PanelBackgroundBrush"] = CriarBrush(escuro ? "#FF2B2B2B" : "#FFF3F4F6");
        recursos["TextPrimaryBrush"] = CriarBrush(escuro ? "#FFF1F1F1" : "#FF1F2328");
        recursos["TextSecondaryBrush"] = CriarBrush(escuro ? "#FFA8ADB4" : "#FF5F6670");
        recursos["SuccessBrush"] = CriarBrush(escuro ? "#FF5DD37A" : "#FF1A7F37");
        recursos["WarningBrush"] = CriarBrush(escuro ? "#FFF2B84B" : "#FF9A6700");
        EscuroAtivo = escuro;
    }

    private static SolidColorBrush CriarBrush(string cor)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cor));
        brush.Freeze();
        return brush;
    }
}
