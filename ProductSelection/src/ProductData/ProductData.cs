namespace ProductData {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public enum ResultTypes {
        
        luminaire,
        
        control,
        
        suggestedSeries,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public enum ProductTypes {
        
        luminaire,
        
        control,
        
        all,
        
        other,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public enum SortOrderTypes {
        
        defaultSortOrder,
        
        catalogASC,
        
        catalogDESC,
        
        descriptionASC,
        
        descriptionDESC,
        
        distributionASC,
        
        distributionDESC,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://productdata.example/services/productdata")]
    public enum SearchTypes {
        
        luminaire,
        
        control,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.2.0-preview1.23462.5")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://productdata.example/services/productdata", ConfigurationName="ServiceReference1.ProductDataSoap")]
    internal interface ProductDataSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetBrand", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.BrandItem> GetBrandAsync(string brandAcronym, string appKey);

        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetBrands", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.BrandItem[]> GetBrandsAsync(ProductData.ProductTypes productType, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetBrandWithWebpages", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.BrandWithWebpages> GetBrandWithWebpagesAsync(string brandAcronym, string productGroup, string productType, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetWebPageItem", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.WebPageItem> GetWebPageItemAsync(string brandAcronym, string webpageName, int webPageID, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetWebPages", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.WebPageItem[]> GetWebPagesAsync(string brandAcronym, string productGroup, string productType, string series, string searchText, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetWebPagesWithFilters", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.WebPageItem[]> GetWebPagesWithFiltersAsync(string brandAcronym, ProductData.ProductTypes productType, string series, string searchText, ProductData.FilterByItem[] filters, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetWebPageFilters", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.FilterItem[]> GetWebPageFiltersAsync(string brandAcronym, ProductData.ProductTypes productType, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetProductImage", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.GetProductImageResponse> GetProductImageAsync(ProductData.GetProductImageRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetProductImages", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.ThumbnailItem[]> GetProductImagesAsync(string brandAcronym, string[] webPages, int[] webPageIDs, string[] series, int pixelSize, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetOptionValues", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.OptionValueGroup[]> GetOptionValuesAsync(string brandAcronym, string series, string webPageName, int webPageID, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetAsset", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.AssetItem> GetAssetAsync(int assetID, string assetType, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetAttributes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.AttributeItem[]> GetAttributesAsync(string BrandAcronym, string Series, string Webpage, string Nomenclature, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetPhotometryList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.PhotometryListItem[]> GetPhotometryListAsync(string BrandAcronym, string Webpage, int WebpageID, ProductData.OptionValue[] optionValues, string searchText, int maxResultCount, ProductData.SortOrderTypes sortOrder, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetPhotometryItem", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.PhotometryFile> GetPhotometryItemAsync(int photomID, string GUID, string appKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetCatalogs", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ProductData.searchItem[]> GetCatalogsAsync(string search, ProductData.SearchTypes searchType, int maxResults);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://productdata.example/services/productdata/GetResponse", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<string> GetResponseAsync(string param, string appKey);
    }
}
