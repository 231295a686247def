/*
 * Supplies a ProductInsertTypeDescriptor for ProductInsert, layered over the provider that was
 * registered for that type when this class was initialized.
 */
using System;
using System.ComponentModel;

namespace DomainData.DrawingEntity
{
    public class ProductInsertTypeDescriptionProvider : TypeDescriptionProvider
    {
        private static TypeDescriptionProvider defaultProvider = 
            TypeDescriptor.GetProvider(typeof(ProductInsert));

        public ProductInsertTypeDescriptionProvider() : base(defaultProvider)
        {
        }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            // The instance can be null for type-level queries or can be some other type; in either
            // case the descriptor receives null and leaves every property as it is.
            return new ProductInsertTypeDescriptor(
                base.GetTypeDescriptor(objectType, instance), 
                instance as ProductInsert);
        }
    }
}
