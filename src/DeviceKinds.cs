/*
 * Maps each DeviceKind to its wire token and display name; every value other than Lamp takes the
 * IFLAG entries.
 */
namespace User.IxteNia {
    public static class DeviceKinds {
        public static string Token(DeviceKind kind) {
            return kind == DeviceKind.Lamp ? "LAMP" : "IFLAG";
        }
        public static string DisplayName(DeviceKind kind) {
            return kind == DeviceKind.Lamp ? "Glow Disc Gen1" : "Race Control Gen1";
        }
    }
}
