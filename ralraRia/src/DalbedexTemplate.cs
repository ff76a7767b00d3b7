/*
 * Applies the owner's template, then finds the named part in it and casts it to T, returning null
 * when no part has that name.
 */
using System.Windows;
using System.Windows.Controls;

namespace ralraRia.Views;

/// <summary>
/// Template-part lookup.
/// </summary>
public static class DalbedexTemplate
{
    public static T? Part<T>(Control owner, string name) where T : class
    {
        owner.ApplyTemplate();
        return (T?)owner.Template.FindName(name, owner);
    }
}
