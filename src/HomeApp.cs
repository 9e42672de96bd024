/*
 * Holds one home-screen app's label, icon, badge text, colour number and the action run when it
 * opens.
 */
namespace NivalisPhone;

/// <summary>One app on the home screen.</summary>
internal class HomeApp
{
    public string Label;
    public string Icon;
    public string Badge;
    public int Color;
    public System.Action Open;

    public HomeApp(string label, string icon, string badge, int color, System.Action open)
    {
        Label = label; Icon = icon; Badge = badge; Color = color; Open = open;
    }
}
