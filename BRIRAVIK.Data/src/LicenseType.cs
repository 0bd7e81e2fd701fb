using System;
using System.Linq;

namespace BRIRAVIK.Data
{
    /// <summary>
    /// Licensed features. A row of the Licences table belongs to the type whose LicenseId equals
    /// the row's Id; 0 is no type, so an unknown Id read with GetValueOrDefault matches none.
    /// </summary>
    public enum LicenseType : short
    {
        [LicenseId("f4006976-c906-4e1d-9e74-a41ed86872cd")]
        ShopAccess = 1,
        [LicenseId("2d0260ff-07ce-4e32-b0e0-b2de4ef7623a")]
        Maintenance = 2
    }

    /// <summary>
    /// The Licence.Id under which the counts of a licence type are stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class LicenseIdAttribute : Attribute
    {
        public Guid Id { get; }

        public LicenseIdAttribute(string id)
        {
            Id = new Guid(id);
        }

        public static Guid GetId(LicenseType licenseType)
        {
            var field = typeof(LicenseType).GetField(licenseType.ToString());
            var attribute = field == null ? null : (LicenseIdAttribute)GetCustomAttribute(field, typeof(LicenseIdAttribute));
            if (attribute == null)
                throw new ArgumentOutOfRangeException(nameof(licenseType), licenseType, "No licence id for this licence type.");
            return attribute.Id;
        }

        /// <summary>
        /// Null when no licence type carries the id.
        /// </summary>
        public static LicenseType? GetLicenseType(Guid id)
        {
            return Enum.GetValues(typeof(LicenseType)).Cast<LicenseType>()
                .Where(t => GetCustomAttribute(typeof(LicenseType).GetField(t.ToString()), typeof(LicenseIdAttribute)) is LicenseIdAttribute a && a.Id == id)
                .Select(t => (LicenseType?)t)
                .FirstOrDefault();
        }
    }
}
