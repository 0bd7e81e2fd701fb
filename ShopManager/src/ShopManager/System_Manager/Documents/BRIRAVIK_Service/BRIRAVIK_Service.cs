#pragma warning disable 1591

namespace ShopManager.System_Manager.Documents.BRIRAVIK_Service {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum ResourceDisplaytype {
        
        /// <remarks/>
        Generic,
        
        /// <remarks/>
        Domain,
        
        /// <remarks/>
        Server,
        
        /// <remarks/>
        Share,
        
        /// <remarks/>
        File,
        
        /// <remarks/>
        Group,
        
        /// <remarks/>
        Network,
        
        /// <remarks/>
        Root,
        
        /// <remarks/>
        Shareadmin,
        
        /// <remarks/>
        Directory,
        
        /// <remarks/>
        Tree,
        [System.Xml.Serialization.XmlEnumAttribute("Ndscontainer")]
        Ndscontainer,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum ResourceScope {
        
        /// <remarks/>
        Connected = 1,
        
        /// <remarks/>
        GlobalNetwork,
        
        /// <remarks/>
        Remembered,
        
        /// <remarks/>
        Recent,
        
        /// <remarks/>
        Context,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public enum ResourceType {
        
        /// <remarks/>
        Any,
        
        /// <remarks/>
        Disk,
        
        /// <remarks/>
        Print,
        
        /// <remarks/>
        Reserved = 8,
    }
}

#pragma warning restore 1591
