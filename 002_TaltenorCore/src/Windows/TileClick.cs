/*
 * A tile click either runs a labeled action or opens a named menu, and HelpText shows that label
 * or name.
 */
using System;

namespace Taltenor.Core.Windows;

public abstract record TileClick
{
    /// <summary>
    /// The private constructor leaves the nested records as the only subtypes.
    /// </summary>
    private TileClick() { }

    public sealed record Run(string Label, Action Action) : TileClick;
    public sealed record OpenMenu(string Name) : TileClick;

    public bool OpensMenu => this is OpenMenu;
    public string HelpText => this switch
    {
        Run run => run.Label,
        OpenMenu menu => menu.Name,
        _ => "",
    };
}
