/*
 * Rebuilds the property list of a ProductInsert so that its Basepoint property is served through
 * DynamicReadOnlyPropertyDescriptor. Every other property passes through from the parent
 * descriptor in its original order. Both GetProperties overloads end in the attribute-filtering
 * one, so callers see the same substitution either way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DomainData.DrawingEntity
{
    public class ProductInsertTypeDescriptor : CustomTypeDescriptor
    {
        private readonly ProductInsert _productInsert;
        
        public ProductInsertTypeDescriptor(ICustomTypeDescriptor parent, ProductInsert productInsert) 
            : base(parent)
        {
            _productInsert = productInsert;
        }
        
        public override PropertyDescriptorCollection GetProperties()
        {
            var properties = base.GetProperties();
            // An empty attribute array applies no filter, so this matches the unfiltered parent
            // list.
            return GetProperties(Array.Empty<Attribute>());
        }
        
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            var baseProperties = base.GetProperties(attributes);
            var newProperties = new List<PropertyDescriptor>();
            
            foreach (PropertyDescriptor prop in baseProperties)
            {
                // Without an instance there is no insert to consult, so Basepoint keeps its
                // original descriptor. With an instance that is a Revit placeholder, Basepoint
                // becomes read-only.
                if (prop.Name == "Basepoint" && _productInsert != null)
                {
                    newProperties.Add(new DynamicReadOnlyPropertyDescriptor(prop, _productInsert));
                }
                else
                {
                    newProperties.Add(prop);
                }
            }
            
            return new PropertyDescriptorCollection(newProperties.ToArray());
        }
    }
}
