using System;

namespace Lordalia.Helper
{
    public static class UriExtensions
    {
        /// <summary>
        /// The host, with the port when it is not the scheme's default, to show whom a download
        /// comes from; the user name and password that the address may hold are left out.
        /// </summary>
        public static string GetDisplayName(this Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));

            return uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
        }
    }
}
