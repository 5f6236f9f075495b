/*
 * Reads the servicerunning bitmap by name from the assembly's embedded resources, through one
 * ResourceManager that every access shares.
 */
namespace Manage.SQL.Login.Accounts.Properties
{
    using System.Drawing;
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan = new ResourceManager("Manage.SQL.Login.Accounts.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap servicerunning
        {
            get { return (Bitmap)resourceMan.GetObject("servicerunning"); }
        }
    }
}
