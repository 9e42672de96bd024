using System;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NivalisPhone
{
    internal class HomeApp
    {
        public string Label, Icon, Badge;
        public int Color;
        public Action Open;
        public HomeApp(string label, string icon, string badge, int color, Action open)
        { Label = label; Icon = icon; Badge = badge; Color = color; Open = open; }
    }
}
