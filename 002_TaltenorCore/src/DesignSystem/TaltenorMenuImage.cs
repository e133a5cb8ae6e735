using Taltenor.Core.APIClient;

namespace Taltenor.Core.DesignSystem;

public abstract record TaltenorMenuImage
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so every image is a
    /// Swatch, Named or WorkspaceMark, and a switch over those three covers every case.
    /// </summary>
    private TaltenorMenuImage()
    {
    }

    /// <summary>The color-stop strip a palette entry leads with (Taltenor.app/Taltenor/AppDelegate.swift)</summary>
    /// <remarks>
    /// 24 pt wide and 10 pt tall — the swatch size these seams draw at, translated chrome-ward
    /// (`Taltenor.UI/Menu/TaltenorMenuSwatch.cs`, whose drawing convention restates it).
    /// </remarks>
    public sealed record Swatch(ValueList<TaltenorColor> Stops) : TaltenorMenuImage
    {
        public const double Width = 24;   // 24 pt wide
        public const double Height = 10;  // 10 pt tall
    }

    /// <summary>A system-provided image standing in for the value (checkmark, folder, etc.)</summary>
    public sealed record Named(string Name) : TaltenorMenuImage;

    /// <summary>The workspaces submenu's color-stop source-type mark (Taltenor.app/Taltenor/AppDelegate.swift)</summary>
    public sealed record WorkspaceMark(string Name) : TaltenorMenuImage;
}
