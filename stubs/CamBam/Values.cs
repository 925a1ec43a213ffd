// Stand-in for the host program's API (CamBam.Values): settings that are either "Default" or an explicit value.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace CamBam.Values
{
	public interface ICBValue
	{
		bool IsValue { get; }
		object Value { get; }
		void SetCache(object value);
		void ClearCache();
	}

	/// <summary>Unset ("Default") or an explicit value, with a cache for the value in use.</summary>
	[TypeConverter(typeof(CBValueConverter))]
	public struct CBValue<T> : ICBValue
	{
		T _value, _cache;
		bool _isValue, _cacheSet;

		public CBValue(T value) : this() { Value = value; }

		public T Value { get { return _value; } set { _value = value; _isValue = true; } }
		[XmlIgnore] public bool ValueSpecified { get { return _isValue; } set { _isValue = value; } }
		object ICBValue.Value => _value;

		public bool IsValue => _isValue;
		public bool IsAuto => !_isValue;
		public bool ShouldSerialize => _isValue;
		public bool IsCacheSet => _cacheSet;
		/// <summary>The cache, else the value, else default(T).</summary>
		public T Cached => _cacheSet ? _cache : _value;

		public void SetCache(object value) { _cache = (T)value; _cacheSet = true; }
		public void ClearCache() { _cacheSet = false; }
	}

	/// <summary>Reads and shows "Default" or the value through the value type's own converter.</summary>
	public class CBValueConverter : TypeConverter
	{
		readonly Type _type;
		readonly TypeConverter _inner;

		public CBValueConverter(Type type)
		{
			_type = type;
			_inner = TypeDescriptor.GetConverter(type.GetGenericArguments()[0]);
		}

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
			sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (!(value is string text)) return base.ConvertFrom(context, culture, value);
			return text.Trim() == "Default" ? Activator.CreateInstance(_type)
				: Activator.CreateInstance(_type, _inner.ConvertFrom(context, culture, text));
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is ICBValue v) {
				return v.IsValue ? _inner.ConvertTo(context, culture, v.Value, destinationType) : "Default";
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class CBKeyValueAttribute : Attribute { }
}
