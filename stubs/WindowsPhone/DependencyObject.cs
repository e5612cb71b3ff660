// Stand-in of Silverlight's dependency property system: DependencyObject, DependencyProperty
// (Register, RegisterAttached), PropertyMetadata with its default value and changed callback.
using System.Collections.Generic;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) { PropertyChangedCallback = propertyChangedCallback; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }
        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class DependencyProperty
    {
        public static readonly object UnsetValue = new object();
        static readonly Dictionary<string, DependencyProperty> _all = new Dictionary<string, DependencyProperty>();

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }
        public bool IsAttached { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return Add(name, propertyType, ownerType, typeMetadata, false);
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return Add(name, propertyType, ownerType, defaultMetadata, true);
        }

        static DependencyProperty Add(string name, Type propertyType, Type ownerType, PropertyMetadata metadata, bool attached)
        {
            var dp = new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType, Metadata = metadata, IsAttached = attached };
            lock (_all) _all[ownerType.FullName + "." + name] = dp;
            return dp;
        }

        /// <summary>The property registered by this owner type or one of its bases, or null.</summary>
        public static DependencyProperty Find(Type ownerType, string name)
        {
            for (var t = ownerType; t != null; t = t.BaseType)
            {
                // Runs each type's static constructor before looking it up, so properties held in
                // static fields are registered even if nothing has touched that type yet; Find has
                // no counterpart in Silverlight.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                DependencyProperty dp;
                lock (_all) if (_all.TryGetValue(t.FullName + "." + name, out dp)) return dp;
            }
            return null;
        }

        internal object DefaultValue
        {
            get
            {
                if (Metadata != null && Metadata.DefaultValue != null) return Metadata.DefaultValue;
                return PropertyType.IsValueType && Nullable.GetUnderlyingType(PropertyType) == null ? Activator.CreateInstance(PropertyType) : null;
            }
        }

        public override string ToString() { return Name; }
    }

    public abstract class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        protected DependencyObject() { }

        public Threading.Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }

        public bool CheckAccess() { return Dispatcher.CheckAccess(); }

        /// <summary>The local value, else what the object inherits or defaults to.</summary>
        public object GetValue(DependencyProperty dp)
        {
            object v;
            if (_values.TryGetValue(dp, out v)) return v;
            return GetDefaultValue(dp);
        }

        /// <summary>What a property without a local value reads; an element overrides this to inherit down its tree.</summary>
        protected virtual object GetDefaultValue(DependencyProperty dp) { return dp.DefaultValue; }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object v;
            return _values.TryGetValue(dp, out v) ? v : DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// Stores any value without checking the property's type or the calling thread, where
        /// Silverlight throws for a value of the wrong type and for a call off the UI thread.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            _values[dp] = value;
            if (!Equals(old, value)) RaiseChanged(dp, old, value);
        }

        public void ClearValue(DependencyProperty dp)
        {
            var old = GetValue(dp);
            _values.Remove(dp);
            var now = GetValue(dp);
            if (!Equals(old, now)) RaiseChanged(dp, old, now);
        }

        protected void RaiseChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            var e = new DependencyPropertyChangedEventArgs(dp, oldValue, newValue);
            OnPropertyChanged(e);
            if (dp.Metadata != null && dp.Metadata.PropertyChangedCallback != null) dp.Metadata.PropertyChangedCallback(this, e);
        }

        /// <summary>Called after any dependency property of this object changed.</summary>
        protected virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e) { }
    }
}
