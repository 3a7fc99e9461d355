// Stand-in for Xamarin.Forms: bindable properties, bindings and binding contexts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
        public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
        public delegate object CoerceValueDelegate(BindableObject bindable, object value);
        public delegate object CreateDefaultValueDelegate(BindableObject bindable);

        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public Type DeclaringType { get; private set; }
        public object DefaultValue { get; private set; }
        public BindingMode DefaultBindingMode { get; private set; }
        internal ValidateValueDelegate ValidateValue;
        internal BindingPropertyChangedDelegate PropertyChanged;
        internal BindingPropertyChangingDelegate PropertyChanging;
        internal CoerceValueDelegate CoerceValue;
        internal CreateDefaultValueDelegate DefaultValueCreator;

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            if (defaultValue == null && returnType.IsValueType)
                defaultValue = Activator.CreateInstance(returnType);
            else if (defaultValue != null && !returnType.IsInstanceOfType(defaultValue))
                defaultValue = BindableObject.ConvertTo(defaultValue, returnType);
            return new BindableProperty
            {
                PropertyName = propertyName,
                ReturnType = returnType,
                DeclaringType = declaringType,
                DefaultValue = defaultValue,
                DefaultBindingMode = defaultBindingMode == BindingMode.Default ? BindingMode.OneWay : defaultBindingMode,
                ValidateValue = validateValue,
                PropertyChanged = propertyChanged,
                PropertyChanging = propertyChanging,
                CoerceValue = coerceValue,
                DefaultValueCreator = defaultValueCreator,
            };
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null,
            CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
        {
            return Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged,
                propertyChanging, coerceValue, defaultValueCreator);
        }

        public override string ToString() => PropertyName;
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }

        public Binding()
        {
        }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }
    }

    /// <summary>One applied binding: watches its source path and writes the target property.</summary>
    internal sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly Binding binding;
        readonly List<INotifyPropertyChanged> watched = new List<INotifyPropertyChanged>();
        object leaf;
        PropertyInfo leafProperty;
        FieldInfo leafField;
        bool applying;

        public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
        }

        BindingMode Mode => binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;

        public void Apply()
        {
            Unwatch();
            object source = binding.Source ?? target.BindingContext;
            object value = source;
            leaf = null;
            leafProperty = null;
            leafField = null;
            bool resolved = source != null;
            string path = binding.Path;
            if (resolved && !string.IsNullOrEmpty(path) && path != Binding.SelfPath)
            {
                // Only dotted property and field names are followed; Forms also supports indexer
                // parts such as Items[0]. Here such a part finds no member, so the binding falls
                // back to the property's default value.
                var parts = path.Split('.');
                for (int i = 0; i < parts.Length && value != null; i++)
                {
                    var current = value;
                    if (current is INotifyPropertyChanged npc)
                    {
                        npc.PropertyChanged += SourceChanged;
                        watched.Add(npc);
                    }
                    var type = current.GetType();
                    var pi = type.GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance);
                    var fi = pi == null ? type.GetField(parts[i], BindingFlags.Public | BindingFlags.Instance) : null;
                    if (pi == null && fi == null)
                    {
                        resolved = false;
                        value = null;
                        break;
                    }
                    if (i == parts.Length - 1)
                    {
                        leaf = current;
                        leafProperty = pi;
                        leafField = fi;
                    }
                    value = pi != null ? pi.GetValue(current) : fi.GetValue(current);
                }
            }
            // Forms pushes the target's current value to the source when a OneWayToSource binding
            // is applied, but this stub does not; only later changes of the target reach the
            // source, through TargetChanged.
            if (Mode == BindingMode.OneWayToSource)
                return;
            // There is no FallbackValue or TargetNullValue in this stub, so an unresolved path
            // always yields the property's default.
            if (!resolved)
                value = property.DefaultValue;
            else
            {
                if (binding.Converter != null)
                    value = binding.Converter.Convert(value, property.ReturnType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
                if (binding.StringFormat != null)
                    value = string.Format(binding.StringFormat, value);
            }
            applying = true;
            try
            {
                target.SetValueFromBinding(property, value);
            }
            finally
            {
                applying = false;
            }
        }

        void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Mode == BindingMode.OneTime)
                return;
            // The match is a substring test on the whole path, so a change to Name on any watched
            // object also re-applies a binding whose path is FullName; Forms compares each path
            // part by name.
            if (string.IsNullOrEmpty(e.PropertyName) || binding.Path == null || binding.Path.Contains(e.PropertyName))
            {
                if (Host.IsMainThread)
                    Apply();
                else
                    Host.Post(Apply);
            }
        }

        /// <summary>The target changed: a two-way binding writes the value back to its source.</summary>
        public void TargetChanged(object value)
        {
            if (applying || (Mode != BindingMode.TwoWay && Mode != BindingMode.OneWayToSource) || leaf == null)
                return;
            var type = leafProperty != null ? leafProperty.PropertyType : leafField.FieldType;
            if (binding.Converter != null)
                value = binding.Converter.ConvertBack(value, type, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            value = BindableObject.ConvertTo(value, type);
            if (leafProperty != null && leafProperty.CanWrite)
                leafProperty.SetValue(leaf, value);
            else if (leafField != null)
                leafField.SetValue(leaf, value);
        }

        public void Unwatch()
        {
            foreach (var npc in watched)
                npc.PropertyChanged -= SourceChanged;
            watched.Clear();
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty =
            BindableProperty.Create("BindingContext", typeof(object), typeof(BindableObject), null,
                propertyChanged: (b, o, n) => b.BindingContextChanged2());

        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly Dictionary<BindableProperty, BindingExpression> bindings = new Dictionary<BindableProperty, BindingExpression>();
        bool contextSetExplicitly;

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get { return GetValue(BindingContextProperty); }
            set
            {
                contextSetExplicitly = value != null;
                SetValue(BindingContextProperty, value);
            }
        }

        /// <summary>An inherited binding context (from the parent) applies unless one was set on this object.</summary>
        internal void SetInheritedBindingContext(object context)
        {
            if (contextSetExplicitly)
                return;
            SetValueCore(BindingContextProperty, context, false);
        }

        public static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            bindable.SetInheritedBindingContext(value);
        }

        void BindingContextChanged2()
        {
            foreach (var b in new List<BindingExpression>(bindings.Values))
                b.Apply();
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged()
        {
            BindingContextChanged?.Invoke(this, EventArgs.Empty);
        }

        public object GetValue(BindableProperty property)
        {
            if (values.TryGetValue(property, out var value))
                return value;
            if (property.DefaultValueCreator != null)
            {
                value = property.DefaultValueCreator(this);
                values[property] = value;
                return value;
            }
            return property.DefaultValue;
        }

        public bool IsSet(BindableProperty property) => values.ContainsKey(property);

        public void SetValue(BindableProperty property, object value)
        {
            SetValueCore(property, value, true);
        }

        internal void SetValueFromBinding(BindableProperty property, object value)
        {
            SetValueCore(property, value, false);
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (value == null)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying.IsEnum)
                return Enum.ToObject(underlying, value);
            if (underlying == typeof(string))
                return value.ToString();
            foreach (var m in underlying.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if ((m.Name == "op_Implicit" || m.Name == "op_Explicit") && m.ReturnType == underlying)
                {
                    var p = m.GetParameters();
                    if (p.Length == 1 && p[0].ParameterType.IsInstanceOfType(value))
                        return m.Invoke(null, new[] { value });
                }
            if (value is IConvertible)
                return System.Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
            return value;
        }

        void SetValueCore(BindableProperty property, object value, bool fromUser)
        {
            value = ConvertTo(value, property.ReturnType);
            if (property.ValidateValue != null && !property.ValidateValue(this, value))
                throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
            if (property.CoerceValue != null)
                value = property.CoerceValue(this, value);
            var old = GetValue(property);
            bool same = Equals(old, value) && values.ContainsKey(property);
            if (!same)
            {
                property.PropertyChanging?.Invoke(this, old, value);
                OnPropertyChanging(property.PropertyName);
                values[property] = value;
                property.PropertyChanged?.Invoke(this, old, value);
                OnPropertyChanged(property.PropertyName);
            }
            if (fromUser && bindings.TryGetValue(property, out var expression))
                expression.TargetChanged(value);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            RemoveBinding(targetProperty);
            // Only a Binding is accepted: any other BindingBase throws InvalidCastException here,
            // while Forms also takes its other binding kinds.
            var expression = new BindingExpression(this, targetProperty, (Binding)binding);
            bindings[targetProperty] = expression;
            expression.Apply();
        }

        public void RemoveBinding(BindableProperty property)
        {
            if (bindings.TryGetValue(property, out var expression))
            {
                expression.Unwatch();
                bindings.Remove(property);
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }

    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
            BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
        }
    }
}
