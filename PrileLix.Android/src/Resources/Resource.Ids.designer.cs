#pragma warning disable 1591

namespace PrileLix.Droid {
    
    // Ids of the head's own resources (Resources/layout, Resources/values/styles.xml) that MainActivity uses,
    // numbered as aapt numbers them; the ids of the other pieces keep their values.
    public partial class Resource {
        
        public partial class Id {
            
            // aapt resource value: 0x7f0b0000
            public const int toolbar = 2131427328;
        }
        
        public partial class Layout {
            
            // aapt resource value: 0x7f0c0000
            public const int Tabbar = 2131492864;
            
            // aapt resource value: 0x7f0c0001
            public const int Toolbar = 2131492865;
        }
        
        public partial class Style {
            
            // aapt resource value: 0x7f0e0000
            public const int MainTheme = 2131623936;
        }
    }
}
#pragma warning restore 1591
