using System;

namespace Quanevel.Mobile.Android.Classes
{
    /// <summary>
    /// The signed-in staff member, with the names of the permissions the server grants them.
    /// </summary>
    public class Staff
    {
        public int Id;
        public string[] Permissions;

        public bool IsAuthorisedRetailStocktaking()
        {
            return HasPermission("RetailStocktaking");
        }

        public bool IsAuthorisedPocketQuanevelStocktaking()
        {
            return HasPermission("PocketQuanevelStocktaking");
        }

        private bool HasPermission(string permission)
        {
            return Permissions != null && Array.IndexOf(Permissions, permission) >= 0;
        }
    }
}
