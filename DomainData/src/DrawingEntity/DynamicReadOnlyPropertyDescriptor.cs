/*
 * Wraps an existing property descriptor and forwards every value, type and reset call to it
 * unchanged, so only the read-only flag differs. That flag is tied to the ProductInsert given at
 * construction, which lets ProductInsertTypeDescriptor lock a property for each instance
 * separately.
 */
using System;
using System.ComponentModel;

namespace DomainData.DrawingEntity
{
    public class DynamicReadOnlyPropertyDescriptor : PropertyDescriptor
    {
        private readonly PropertyDescriptor _originalDescriptor;
        private readonly ProductInsert _productInsert;
        
        /// <summary>
        /// The base constructor copies the original descriptor's name and attributes, so the
        /// wrapper appears under the same property name.
        /// </summary>
        public DynamicReadOnlyPropertyDescriptor(PropertyDescriptor originalDescriptor, ProductInsert productInsert) 
            : base(originalDescriptor)
        {
            _originalDescriptor = originalDescriptor;
            _productInsert = productInsert;
        }
        
        public override bool CanResetValue(object component)
        {
            return _originalDescriptor.CanResetValue(component);
        }
        
        public override Type ComponentType => _originalDescriptor.ComponentType;
        
        public override object GetValue(object component)
        {
            return _originalDescriptor.GetValue(component);
        }
        
        /// <summary>
        /// Evaluated on every read rather than cached, so the property locks or unlocks whenever
        /// the insert's IsRevitPlaceholder changes.
        /// </summary>
        public override bool IsReadOnly => _productInsert.IsRevitPlaceholder;
        
        public override Type PropertyType => _originalDescriptor.PropertyType;
        
        public override void ResetValue(object component)
        {
            _originalDescriptor.ResetValue(component);
        }
        
        public override void SetValue(object component, object value)
        {
            _originalDescriptor.SetValue(component, value);
        }
        
        public override bool ShouldSerializeValue(object component)
        {
            return _originalDescriptor.ShouldSerializeValue(component);
        }
    }
}
