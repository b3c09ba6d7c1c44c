// Part of the Office stand-in: the base of the in-memory object model. It lets the add-in's
// `dynamic` code use the COM call forms: doc.Paragraphs(3) as well as doc.Paragraphs[3],
// ws.Range["A1"] as well as ws.Range("A1"), COM booleans (-1/0) and ints where the model has bool.
using System;
using System.Collections;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace OfficeHost
{
    public class ComObject : DynamicObject
    {
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

        /// <summary>obj.Items(3): the property's value, indexed by the arguments.</summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            var p = GetType().GetProperty(binder.Name, Flags);
            if (p != null && p.GetIndexParameters().Length == 0) { result = Index(p.GetValue(this), args); return true; }
            var m = GetType().GetMethods(Flags).Where(x => string.Equals(x.Name, binder.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (m.Length == 0) return false;
            result = Call(this, m, args);
            return true;
        }

        /// <summary>obj.Range["A1"]: a method used as an indexed property.</summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var m = GetType().GetMethods(Flags).Where(x => string.Equals(x.Name, binder.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            var p = m.Length == 0 ? GetType().GetProperty(binder.Name, Flags) : null;
            result = m.Length > 0 ? new MethodRef(this, m) : p?.GetValue(this);
            return m.Length > 0 || p != null;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            var p = GetType().GetProperty(binder.Name, Flags);
            if (p == null || !p.CanWrite) return false;
            p.SetValue(this, ConvertTo(value, p.PropertyType));
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            var item = GetType().GetMethod("Item", Flags);
            result = item == null ? null : Call(this, new[] { item }, indexes);
            return item != null;
        }

        /// <summary>Applies the Item method of target to args.</summary>
        public static object Index(object target, object[] args)
        {
            if (args.Length == 0) return target;
            var item = target?.GetType().GetMethod("Item", Flags);
            if (item == null) throw new MissingMemberException(target?.GetType().Name, "Item");
            return Call(target, new[] { item }, args);
        }

        public static object Call(object target, MethodInfo[] candidates, object[] args)
        {
            foreach (var m in candidates.OrderBy(x => x.GetParameters().Length))
            {
                var ps = m.GetParameters();
                if (args.Length > ps.Length || ps.Skip(args.Length).Any(x => !x.IsOptional)) continue;
                var call = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                    call[i] = i < args.Length && !(args[i] is Missing) ? ConvertTo(args[i], ps[i].ParameterType) : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
                try { return m.Invoke(target, call); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            }
            throw new MissingMethodException(target.GetType().Name, candidates[0].Name);
        }

        public static object ConvertTo(object value, Type type)
        {
            if (value == null || type == typeof(object) || type.IsInstanceOfType(value)) return value;
            if (type == typeof(bool)) return value is string s ? bool.Parse(s) : Convert.ToDouble(value) != 0;
            if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt32(value));
            if (value is bool b && (type == typeof(int) || type == typeof(double))) return Convert.ChangeType(b ? -1 : 0, type);
            return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        class MethodRef : DynamicObject
        {
            readonly object _target; readonly MethodInfo[] _methods;
            public MethodRef(object target, MethodInfo[] methods) { _target = target; _methods = methods; }
            public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
            { result = Call(_target, _methods, indexes); return true; }
            public override bool TryInvoke(InvokeBinder binder, object[] args, out object result)
            { result = Call(_target, _methods, args); return true; }
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                // ws.Range.Count style reads on a method with no arguments: call it first.
                object value = Call(_target, _methods, new object[0]);
                var p = value?.GetType().GetProperty(binder.Name, Flags);
                result = p?.GetValue(value);
                return p != null;
            }
        }
    }

    /// <summary>A 1-based collection: Count, Item(i), foreach.</summary>
    public class ComList<T> : ComObject, IEnumerable
    {
        public readonly System.Collections.Generic.List<T> List = new System.Collections.Generic.List<T>();
        public int Count { get { return List.Count; } }
        public virtual T Item(object index)
        {
            int i = Convert.ToInt32(index);
            // In this stub an index outside 1..Count throws ArgumentOutOfRangeException, whereas a
            // real Office collection reached through COM interop throws a COMException.
            if (i < 1 || i > List.Count) throw new ArgumentOutOfRangeException("index", "Запрошенный элемент коллекции не существует.");
            return List[i - 1];
        }
        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }
}
