// Stand-in for System.Management.Automation's PSObject and its property model (PSObject,
// PSMemberInfo, PSPropertyInfo, PSNoteProperty, PSProperty, PSMemberInfoCollection<T>) from
// Windows PowerShell 5.1: what src/ reads (BaseObject, Properties, Name, Value, ToString).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace System.Management.Automation
{
    /// <summary>
    /// Wraps any object for the pipeline. Properties lists the note properties added to this
    /// wrapper first, then the public instance properties of the wrapped .NET object.
    /// </summary>
    public class PSObject
    {
        private readonly List<PSPropertyInfo> noteProperties = new List<PSPropertyInfo>();
        private readonly object baseObject;

        /// <summary>A property bag with no .NET object behind it (a PSCustomObject).</summary>
        public PSObject()
        {
            baseObject = PSCustomObject.Instance;
        }

        public PSObject(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            baseObject = obj is PSObject wrapped ? wrapped.BaseObject : obj;
            if (obj is PSObject other)
            {
                noteProperties.AddRange(other.noteProperties);
            }
        }

        /// <summary>The wrapped object.</summary>
        public object BaseObject
        {
            get { return baseObject; }
        }

        /// <summary>Note properties, then the wrapped object's own properties.</summary>
        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get
            {
                var all = new List<PSPropertyInfo>(noteProperties);
                if (!(baseObject is PSCustomObject))
                {
                    foreach (var property in baseObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (property.GetIndexParameters().Length == 0 &&
                            !all.Any(p => string.Equals(p.Name, property.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            all.Add(new PSProperty(baseObject, property));
                        }
                    }
                }
                return new PSMemberInfoCollection<PSPropertyInfo>(all);
            }
        }

        /// <summary>Adds a note property, or replaces the value of one of the same name.</summary>
        internal void AddNoteProperty(string name, object value)
        {
            noteProperties.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            noteProperties.Add(new PSNoteProperty(name, value));
        }

        internal bool IsCustomObject
        {
            get { return baseObject is PSCustomObject; }
        }

        /// <summary>
        /// The wrapped object's text; a property bag reads "@{Name=Value; ...}" as in PowerShell.
        /// </summary>
        public override string ToString()
        {
            if (baseObject is PSCustomObject)
            {
                var text = new StringBuilder("@{");
                text.Append(string.Join("; ", noteProperties.Select(p => p.Name + "=" + LanguageText(p.Value))));
                text.Append("}");
                return text.ToString();
            }
            return LanguageText(baseObject);
        }

        /// <summary>PowerShell's text for a value: arrays are joined with spaces.</summary>
        internal static string LanguageText(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value is string s)
            {
                return s;
            }
            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            if (value is IEnumerable sequence && !(value is IDictionary))
            {
                return string.Join(" ", sequence.Cast<object>().Select(LanguageText));
            }
            return value.ToString();
        }
    }

    /// <summary>The base object of a property bag made without a .NET object behind it.</summary>
    internal sealed class PSCustomObject
    {
        internal static readonly PSCustomObject Instance = new PSCustomObject();

        private PSCustomObject()
        {
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }

    /// <summary>A member of a <see cref="PSObject"/>.</summary>
    public abstract class PSMemberInfo
    {
        /// <summary>The member's name.</summary>
        public abstract string Name { get; }

        /// <summary>The member's value.</summary>
        public abstract object Value { get; set; }

        /// <summary>Full name of the value's type.</summary>
        public abstract string TypeNameOfValue { get; }
    }

    /// <summary>A property of a <see cref="PSObject"/>.</summary>
    public abstract class PSPropertyInfo : PSMemberInfo
    {
        /// <summary>Reads "type name=value", as PowerShell prints a property.</summary>
        public override string ToString()
        {
            return TypeNameOfValue + " " + Name + "=" + PSObject.LanguageText(Value);
        }
    }

    /// <summary>A property that holds its value itself (Add-Member -MemberType NoteProperty).</summary>
    public class PSNoteProperty : PSPropertyInfo
    {
        private readonly string name;

        public PSNoteProperty(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A property needs a name.", nameof(name));
            }
            this.name = name;
            Value = value;
        }

        public override string Name
        {
            get { return name; }
        }

        public override object Value { get; set; }

        public override string TypeNameOfValue
        {
            get { return Value == null ? typeof(object).FullName : Value.GetType().FullName; }
        }
    }

    /// <summary>A public property of the wrapped .NET object.</summary>
    public class PSProperty : PSPropertyInfo
    {
        private readonly object target;
        private readonly PropertyInfo property;

        internal PSProperty(object target, PropertyInfo property)
        {
            this.target = target;
            this.property = property;
        }

        public override string Name
        {
            get { return property.Name; }
        }

        public override object Value
        {
            get { return property.GetValue(target, null); }
            set { property.SetValue(target, value, null); }
        }

        public override string TypeNameOfValue
        {
            get { return property.PropertyType.FullName; }
        }
    }

    /// <summary>
    /// The members of a <see cref="PSObject"/>, by name (ignoring case) or in order.
    /// </summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> members;

        internal PSMemberInfoCollection(IEnumerable<T> members)
        {
            this.members = members.ToList();
        }

        /// <summary>The member with this name, ignoring case; null when there is none.</summary>
        public T this[string name]
        {
            get
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentException("A member name is needed.", nameof(name));
                }
                return members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
