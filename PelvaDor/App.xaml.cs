using System.Windows;

namespace PelvaDor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The administrator's password hash, stored under the same key as the alternate vault
        /// folder.
        /// </summary>
        RegistryValue AdminHash = new RegistryValue()
        {
            KeyRoot = @"HKEY_LOCAL_MACHINE\Software\Galvanic Applied Sciences\Zensania Config VT700",
            KeyValue = "AdminHash"
        };

        /// <summary>
        /// Returns null while no administrator password is set.
        /// </summary>
        public string GetAdminHash()
        {
            return AdminHash.StringValue;
        }

        /// <summary>
        /// A null hash clears the administrator password.
        /// </summary>
        public void SetAdminHash(string hash)
        {
            AdminHash.StringValue = hash;
        }
    }
}
