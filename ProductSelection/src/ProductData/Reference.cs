namespace ProductData {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public class WebPageItem {
        
        private int webpageIDField;
        
        private string webpageNameField;
        
        private int seriesIDField;
        
        private string seriesNameField;
        
        private string brandAcronymField;
        
        private string brandNameField;
        
        private ProductTypes productTypeField;
        
        private string descriptionField;
        
        private string imageURLField;
        
        private string thumbnailURLField;
        
        private string websiteURLField;
        
        private string photometryZipURLField;
        
        private string bIMZipURLField;
        
        private int productCountField;
        
        private AssetAttributeItem[] attributesField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public int WebpageID {
            get {
                return this.webpageIDField;
            }
            set {
                this.webpageIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=1)]
        public string WebpageName {
            get {
                return this.webpageNameField;
            }
            set {
                this.webpageNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=2)]
        public int SeriesID {
            get {
                return this.seriesIDField;
            }
            set {
                this.seriesIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=3)]
        public string SeriesName {
            get {
                return this.seriesNameField;
            }
            set {
                this.seriesNameField = value;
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
        public string BrandName {
            get {
                return this.brandNameField;
            }
            set {
                this.brandNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=6)]
        public ProductTypes ProductType {
            get {
                return this.productTypeField;
            }
            set {
                this.productTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=7)]
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=8)]
        public string ImageURL {
            get {
                return this.imageURLField;
            }
            set {
                this.imageURLField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=9)]
        public string ThumbnailURL {
            get {
                return this.thumbnailURLField;
            }
            set {
                this.thumbnailURLField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=10)]
        public string WebsiteURL {
            get {
                return this.websiteURLField;
            }
            set {
                this.websiteURLField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=11)]
        public string PhotometryZipURL {
            get {
                return this.photometryZipURLField;
            }
            set {
                this.photometryZipURLField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=12)]
        public string BIMZipURL {
            get {
                return this.bIMZipURLField;
            }
            set {
                this.bIMZipURLField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=13)]
        public int ProductCount {
            get {
                return this.productCountField;
            }
            set {
                this.productCountField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(Order=14)]
        public AssetAttributeItem[] Attributes {
            get {
                return this.attributesField;
            }
            set {
                this.attributesField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public class ProductType {
        
        private string typeNameField;
        
        private WebPageItem[] webpageListField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string TypeName {
            get {
                return this.typeNameField;
            }
            set {
                this.typeNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(Order=1)]
        public WebPageItem[] WebpageList {
            get {
                return this.webpageListField;
            }
            set {
                this.webpageListField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public class ProductGroup {
        
        private string groupNameField;
        
        private ProductType[] productTypesField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Order=0)]
        public string GroupName {
            get {
                return this.groupNameField;
            }
            set {
                this.groupNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(Order=1)]
        public ProductType[] ProductTypes {
            get {
                return this.productTypesField;
            }
            set {
                this.productTypesField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public class BrandWithWebpages : BrandItem {
        
        private ProductGroup[] productGroupsField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayAttribute(Order=0)]
        public ProductGroup[] ProductGroups {
            get {
                return this.productGroupsField;
            }
            set {
                this.productGroupsField = value;
            }
        }
    }
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetProductImage", WrapperNamespace="http://productdata.example/services/productdata", IsWrapped=true)]
    internal class GetProductImageRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://productdata.example/services/productdata", Order=0)]
        public string brandAcronym;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://productdata.example/services/productdata", Order=1)]
        public string webpage;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://productdata.example/services/productdata", Order=2)]
        public int webpageID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://productdata.example/services/productdata", Order=3)]
        public string series;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://productdata.example/services/productdata", Order=4)]
        public int pixelSize;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://productdata.example/services/productdata", Order=5)]
        public string appKey;
        
        public GetProductImageRequest() {
        }
        
        public GetProductImageRequest(string brandAcronym, string webpage, int webpageID, string series, int pixelSize, string appKey) {
            this.brandAcronym = brandAcronym;
            this.webpage = webpage;
            this.webpageID = webpageID;
            this.series = series;
            this.pixelSize = pixelSize;
            this.appKey = appKey;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetProductImageResponse", WrapperNamespace="http://productdata.example/services/productdata", IsWrapped=true)]
    internal class GetProductImageResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://productdata.example/services/productdata", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] GetProductImageResult;
        
        public GetProductImageResponse() {
        }
        
        public GetProductImageResponse(byte[] GetProductImageResult) {
            this.GetProductImageResult = GetProductImageResult;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    internal class ProductDataSoapClient : System.ServiceModel.ClientBase<ProductDataSoap>, ProductDataSoap {
        
        public ProductDataSoapClient(ProductDataSoapClient.EndpointConfiguration endpointConfiguration) : 
                base(ProductDataSoapClient.GetBindingForEndpoint(endpointConfiguration), ProductDataSoapClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public ProductDataSoapClient(ProductDataSoapClient.EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(ProductDataSoapClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public ProductDataSoapClient(ProductDataSoapClient.EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(ProductDataSoapClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public ProductDataSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.Threading.Tasks.Task<BrandItem> GetBrandAsync(string brandAcronym, string appKey) {
            return base.Channel.GetBrandAsync(brandAcronym, appKey);
        }
        
        public System.Threading.Tasks.Task<BrandItem[]> GetBrandsAsync(ProductTypes productType, string appKey) {
            return base.Channel.GetBrandsAsync(productType, appKey);
        }
        
        public System.Threading.Tasks.Task<BrandWithWebpages> GetBrandWithWebpagesAsync(string brandAcronym, string productGroup, string productType, string appKey) {
            return base.Channel.GetBrandWithWebpagesAsync(brandAcronym, productGroup, productType, appKey);
        }
        
        public System.Threading.Tasks.Task<WebPageItem> GetWebPageItemAsync(string brandAcronym, string webpageName, int webPageID, string appKey) {
            return base.Channel.GetWebPageItemAsync(brandAcronym, webpageName, webPageID, appKey);
        }
        
        public System.Threading.Tasks.Task<WebPageItem[]> GetWebPagesAsync(string brandAcronym, string productGroup, string productType, string series, string searchText, string appKey) {
            return base.Channel.GetWebPagesAsync(brandAcronym, productGroup, productType, series, searchText, appKey);
        }
        
        public System.Threading.Tasks.Task<WebPageItem[]> GetWebPagesWithFiltersAsync(string brandAcronym, ProductTypes productType, string series, string searchText, FilterByItem[] filters, string appKey) {
            return base.Channel.GetWebPagesWithFiltersAsync(brandAcronym, productType, series, searchText, filters, appKey);
        }
        
        public System.Threading.Tasks.Task<FilterItem[]> GetWebPageFiltersAsync(string brandAcronym, ProductTypes productType, string appKey) {
            return base.Channel.GetWebPageFiltersAsync(brandAcronym, productType, appKey);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetProductImageResponse> ProductDataSoap.GetProductImageAsync(GetProductImageRequest request) {
            return base.Channel.GetProductImageAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetProductImageResponse> GetProductImageAsync(string brandAcronym, string webpage, int webpageID, string series, int pixelSize, string appKey) {
            GetProductImageRequest inValue = new GetProductImageRequest();
            inValue.brandAcronym = brandAcronym;
            inValue.webpage = webpage;
            inValue.webpageID = webpageID;
            inValue.series = series;
            inValue.pixelSize = pixelSize;
            inValue.appKey = appKey;
            return ((ProductDataSoap)(this)).GetProductImageAsync(inValue);
        }
        
        public System.Threading.Tasks.Task<ThumbnailItem[]> GetProductImagesAsync(string brandAcronym, string[] webPages, int[] webPageIDs, string[] series, int pixelSize, string appKey) {
            return base.Channel.GetProductImagesAsync(brandAcronym, webPages, webPageIDs, series, pixelSize, appKey);
        }

        public System.Threading.Tasks.Task<OptionValueGroup[]> GetOptionValuesAsync(string brandAcronym, string series, string webPageName, int webPageID, string appKey) {
            return base.Channel.GetOptionValuesAsync(brandAcronym, series, webPageName, webPageID, appKey);
        }
        
        public System.Threading.Tasks.Task<AssetItem> GetAssetAsync(int assetID, string assetType, string appKey) {
            return base.Channel.GetAssetAsync(assetID, assetType, appKey);
        }
        
        public System.Threading.Tasks.Task<AttributeItem[]> GetAttributesAsync(string BrandAcronym, string Series, string Webpage, string Nomenclature, string appKey) {
            return base.Channel.GetAttributesAsync(BrandAcronym, Series, Webpage, Nomenclature, appKey);
        }
        
        public System.Threading.Tasks.Task<PhotometryListItem[]> GetPhotometryListAsync(string BrandAcronym, string Webpage, int WebpageID, OptionValue[] optionValues, string searchText, int maxResultCount, SortOrderTypes sortOrder, string appKey) {
            return base.Channel.GetPhotometryListAsync(BrandAcronym, Webpage, WebpageID, optionValues, searchText, maxResultCount, sortOrder, appKey);
        }
        
        public System.Threading.Tasks.Task<PhotometryFile> GetPhotometryItemAsync(int photomID, string GUID, string appKey) {
            return base.Channel.GetPhotometryItemAsync(photomID, GUID, appKey);
        }
        
        public System.Threading.Tasks.Task<searchItem[]> GetCatalogsAsync(string search, SearchTypes searchType, int maxResults) {
            return base.Channel.GetCatalogsAsync(search, searchType, maxResults);
        }
        
        public System.Threading.Tasks.Task<string> GetResponseAsync(string param, string appKey) {
            return base.Channel.GetResponseAsync(param, appKey);
        }
        
        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(ProductDataSoapClient.EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == ProductDataSoapClient.EndpointConfiguration.ProductDataSoap)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                result.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
                return result;
            }
            if ((endpointConfiguration == ProductDataSoapClient.EndpointConfiguration.ProductDataSoap12)) {
                System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
                System.ServiceModel.Channels.TextMessageEncodingBindingElement textBindingElement = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
                textBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
                result.Elements.Add(textBindingElement);
                System.ServiceModel.Channels.HttpsTransportBindingElement httpsBindingElement = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                httpsBindingElement.AllowCookies = true;
                httpsBindingElement.MaxBufferSize = int.MaxValue;
                httpsBindingElement.MaxReceivedMessageSize = 2147483647;
                result.Elements.Add(httpsBindingElement);
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(ProductDataSoapClient.EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == ProductDataSoapClient.EndpointConfiguration.ProductDataSoap)) {
                return new System.ServiceModel.EndpointAddress("https://www.dev.vendor.example/services/ProductData.asmx");
            }
            if ((endpointConfiguration == ProductDataSoapClient.EndpointConfiguration.ProductDataSoap12)) {
                return new System.ServiceModel.EndpointAddress("https://www.dev.vendor.example/services/ProductData.asmx");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        public enum EndpointConfiguration {
            
            ProductDataSoap, 
            
            ProductDataSoap12, 
        }
    }
}
