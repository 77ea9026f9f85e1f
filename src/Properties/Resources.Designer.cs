namespace DeviceManager.Properties
{

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;


        internal Resources()
        {
        }


        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DeviceManager.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }


        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }


        internal static string DEVICELIST_HTTP_PORT
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_HTTP_PORT", resourceCulture);
            }
        }


        internal static string DEVICELIST_IP_TYPE
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_IP_TYPE", resourceCulture);
            }
        }


        internal static string DEVICELIST_IPADDR
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_IPADDR", resourceCulture);
            }
        }


        internal static string DEVICELIST_MACADDR
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_MACADDR", resourceCulture);
            }
        }


        internal static string DEVICELIST_MODEL
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_MODEL", resourceCulture);
            }
        }


        internal static string DEVICELIST_RTSP_PORT
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_RTSP_PORT", resourceCulture);
            }
        }


        internal static string DEVICELIST_STATUS
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_STATUS", resourceCulture);
            }
        }


        internal static string DEVICELIST_SWVERSION
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_SWVERSION", resourceCulture);
            }
        }


        internal static string DEVICELIST_XID
        {
            get
            {
                return ResourceManager.GetString("DEVICELIST_XID", resourceCulture);
            }
        }
    }
}
