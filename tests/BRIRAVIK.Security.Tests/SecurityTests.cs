using System;
using System.Linq;
using BRIRAVIK.Security;
using Xunit;

namespace BRIRAVIK.Security.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void A_permission_is_granted_by_any_of_its_flags_and_All_needs_every_flag()
        {
            // Login reads a group's permissions from a signed 64-bit column.
            long stored = unchecked((long)(Permission.SE_WRITE | Permission.StationSetup));
            // The unchecked cast keeps all 64 bits, so a flag held in the sign bit comes back
            // unchanged.
            var group = (Permission)stored;
            Assert.True(CurrentUser.HasPermission(group, Permission.StationSetup));
            // This is granted because SE_WRITE alone is held: any one flag of the asked set is
            // enough.
            Assert.True(CurrentUser.HasPermission(group, Permission.SE_DELETE | Permission.SE_WRITE));
            Assert.False(CurrentUser.HasPermission(group, Permission.SE_DELETE));
            // All asks for every flag, so a group holding only some of them never passes.
            Assert.False(CurrentUser.HasPermission(group, Permission.All));
            Assert.True(CurrentUser.HasPermission(Permission.All, Permission.All));
            Assert.False(CurrentUser.HasPermission(Permission.None, Permission.ExitApplication));
        }

        [Fact]
        public void Every_permission_is_a_flag_of_its_own()
        {
            // Cast<ulong> unboxes only if Permission's underlying type is ulong. None (zero) and
            // All (every bit) are not single flags, so they are left out.
            var flags = Enum.GetValues(typeof(Permission)).Cast<ulong>().Where(v => v != 0 && v != ulong.MaxValue).ToList();
            // v & (v - 1) is zero only for a power of two: 8 & 7 is 0, but 12 & 11 is 8.
            Assert.All(flags, v => Assert.Equal(0UL, v & (v - 1)));
            Assert.Equal(flags.Count, flags.Distinct().Count());
        }

        [Fact]
        public void Passwords_are_stored_as_upper_case_SHA1_hex_and_an_empty_one_stays_empty()
        {
            // Login compares HashPassword(password).ToUpperInvariant() with the stored value.
            Assert.Equal("A98DD75BD4EA27CA8DCDFD604F907E06161E6CFE", CurrentUser.HashPassword("abc"));
            Assert.Equal(string.Empty, CurrentUser.HashPassword(string.Empty));
        }
    }
}
