namespace ProductData {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public class PhotometryListItem {
        
        private int photometryIDField;
        
        private string catalogField;
        
        private string descriptionField;
        
        private string distributionField;
        
        private string brandAcronymField;
        
        private int webpageIDField;
        
        private string webpageField;
        
        private string webSiteURLField;
        
        private string iESURLField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int PhotometryID {
            get {
                return this.photometryIDField;
            }
            set {
                this.photometryIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string Catalog {
            get {
                return this.catalogField;
            }
            set {
                this.catalogField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string Distribution {
            get {
                return this.distributionField;
            }
            set {
                this.distributionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=4)]
        public string BrandAcronym {
            get {
                return this.brandAcronymField;
            }
            set {
                this.brandAcronymField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=5)]
        public int WebpageID {
            get {
                return this.webpageIDField;
            }
            set {
                this.webpageIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public string Webpage {
            get {
                return this.webpageField;
            }
            set {
                this.webpageField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public string WebSiteURL {
            get {
                return this.webSiteURLField;
            }
            set {
                this.webSiteURLField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public string IESURL {
            get {
                return this.iESURLField;
            }
            set {
                this.iESURLField = value;
            }
        }
    }
}
