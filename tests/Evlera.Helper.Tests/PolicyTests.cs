/*
 * Checks Policy.IsAllowed against three roots: a path inside a root is allowed and reports that
 * root's kind, and anything else is refused with a reason text.
 */
using System.Collections.Generic;
using Xunit;

namespace Evlera.Helper.Tests
{
    public class PolicyTests
    {
        /// <summary>
        /// The third root names a single shortcut file rather than a folder; the refusal test shows
        /// that this path itself does not count as inside it.
        /// </summary>
        static readonly List<Policy.Location> Roots = new List<Policy.Location>
        {
            new Policy.Location { Path = @"C:\Users\alice\Desktop", Kind = "desktop" },
            new Policy.Location { Path = @"C:\Users\alice\AppData\Roaming\Microsoft\Windows\Start Menu", Kind = "userStartMenu" },
            new Policy.Location { Path = @"D:\Pinned.lnk", Kind = "desktop" },
        };

        [Fact]
        public void ShortcutsInsideARootPassWithItsKind()
        {
            string kind, reason;
            Assert.True(Policy.IsAllowed(@"C:\Users\alice\Desktop\Mail.lnk", Roots, out kind, out reason));
            Assert.Equal("desktop", kind);
            // Compared case-blind, whatever the separators.
            Assert.True(Policy.IsAllowed(@"c:/users/ALICE/AppData/Roaming/Microsoft/Windows/Start Menu/Programs/Site.URL", Roots, out kind, out reason));
            Assert.Equal("userStartMenu", kind);
        }

        [Fact]
        public void EverythingElseIsRefusedWithItsReason()
        {
            string kind, reason;
            Assert.False(Policy.IsAllowed(@"D:\Pinned.lnk", Roots, out kind, out reason));
            Assert.Equal("outside the allowed folders", reason);
            // Another user's Desktop has the same shape but is under no root.
            Assert.False(Policy.IsAllowed(@"C:\Users\bob\Desktop\Mail.lnk", Roots, out kind, out reason));
            Assert.Equal("outside the allowed folders", reason);
            // A sibling folder whose name only starts with the root's name must not count as
            // inside it.
            Assert.False(Policy.IsAllowed(@"C:\Users\alice\Desktop2\Mail.lnk", Roots, out kind, out reason));
            Assert.Equal("outside the allowed folders", reason);
            // This path is inside a root but has a non-shortcut extension: the reason names the
            // extension and kind is left empty.
            Assert.False(Policy.IsAllowed(@"C:\Users\alice\Desktop\Mail.exe", Roots, out kind, out reason));
            Assert.Equal("not a shortcut (.exe)", reason);
            Assert.Equal("", kind);
        }
    }
}
