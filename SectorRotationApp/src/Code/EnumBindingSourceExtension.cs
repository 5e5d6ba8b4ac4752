using System;
using System.Linq;
using System.Windows.Markup;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Code
{
    public class EnumBindingSourceExtension : MarkupExtension
    {
        private Type _enumType;
        public Type EnumType
        {
            get { return this._enumType; }
            set
            {
                // Only a different type replaces the stored one.
                if (value != this._enumType)
                {
                    this._enumType = value;
                }
            }
        }

        public EnumBindingSourceExtension() { }

        public EnumBindingSourceExtension(Type enumType)
        {
            this.EnumType = enumType;
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {

            // The names come from EnumType when it is an enum, otherwise from BbgAssetClass; they
            // are returned as an array for binding.
            if (this._enumType != null && this._enumType.IsEnum)
                return Enum.GetNames(this._enumType);
            return Enumeration.GetAll<BbgAssetClass>().Select(K => K.Name).ToArray(); ;
        }
    }
}
