/*
 * Checks the MAP app's area list, a waypoint set by tapping a vendor and cleared on arrival, and
 * the two-tap taxi to the player's flat in another area, reading NavigationManager's markers and
 * TravelManager's last request to see each effect.
 */
using System.Linq;
using Nivalis;
using Nivalis.Navigation;
using UnityEngine;
using Xunit;

namespace NivalisPhone.Tests
{
    public class MapTests
    {
        [Fact]
        public void MapListsTheAreaSetsWaypointsAndTakesATaxiOnTheSecondTap()
        {
            Host.Start();
            Host.Open("MAP");
            string s = Host.Screen();
            Assert.Contains("DOWNTOWN", s);
            Assert.Contains("Corner Grocer", s);
            Assert.Contains("Has: Egg", s);                      // on the shopping list, in stock there
            Assert.Contains("NOODLE NOOK", s);                   // owned venue
            Assert.Contains("Golden Dragon", s);                 // rival venue
            Assert.Contains("DOWNTOWN LOFT", s);
            Assert.DoesNotContain("Harbor Fish & Noodle", s);    // another area

            var nav = NavigationManager.Instance.Markers;
            // The marker count before the tap; the tap must add exactly one, aimed at the stall.
            int before = nav.Count;
            Host.Tap("Corner Grocer");
            StandIn.Run(0.3f);
            Assert.Equal(before + 1, nav.Count);
            var stall = Object.FindObjectsOfType<VendorInteraction>().First(v => v.Definition.VendorName == "Corner Grocer");
            Assert.Same(stall.transform, nav[nav.Count - 1].Target);
            s = Host.Screen();
            Assert.Contains("WAYPOINT SET", s);
            Assert.Contains("CLEAR", s);
            Assert.Contains("TRACKING", s);

            // walk up to the stall: ARRIVED, and the marker goes
            PlayerManager.Instance.LocalPlayer.Character.transform.position = stall.transform.position + new Vector3(2f, 0f, 0f);
            StandIn.Run(4f, 0.1f);
            Assert.Equal(before, nav.Count);
            Assert.Contains("ARRIVED", Host.Screen());
            StandIn.Run(4f, 0.1f);                               // the banner goes

            // a taxi to the player's flat in another area, on the second tap
            Host.Tap("OLD TOWN STUDIO");
            StandIn.Run(0.3f);
            Assert.Contains("TAP AGAIN FOR A TAXI HOME", Host.Screen());
            // The first tap on another area's flat only asks for confirmation, so no travel
            // request exists yet.
            Assert.Null(TravelManager.Instance.LastRequest);
            Host.Tap("OLD TOWN STUDIO");
            StandIn.Run(1f);
            // The second tap sends travel to the flat's door, moves the world to that area and
            // puts the phone away.
            Assert.Equal("apt-studio-door", TravelManager.Instance.LastRequest?.name);
            Assert.Equal("oldtown", GameSceneManager.Instance.CurrentWorldLocation.name);
            Assert.False(PhoneUI.IsOpen);
        }
    }
}
