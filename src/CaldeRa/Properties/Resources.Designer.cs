namespace CaldeRa.Properties
{
    using System.Drawing;
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("CaldeRa.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap logo2
        {
            get
            {
                return (Bitmap)ResourceManager.GetObject("logo2");
            }
        }
    }
}
