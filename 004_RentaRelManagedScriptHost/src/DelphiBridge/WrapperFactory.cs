/*
 * Generates .NET wrapper classes at run time with Reflection.Emit, one per native class address,
 * each derived from BaseWrapperObject. Initialise must run first because it supplies the class
 * metadata source and the in-memory module. CreateWrapper then finds or emits the type for an
 * address and instantiates it around the native object. Each emitted property and method pushes
 * its member name and native class address and calls the protected GetProperty, SetProperty or
 * InvokeMethod, and object results come back through CreateWrapper. Finished types are cached per
 * address, and a list of addresses under construction lets classes that refer to themselves or to
 * each other be emitted without endless recursion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using System.Reflection;
using RentaRel.ManagedScriptHost.DelphiBridge.Interop;

namespace RentaRel.ManagedScriptHost.DelphiBridge
{
    [Guid("D0C3ADE5-CC5B-4897-BBFF-D9E6CB082B45")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class WrapperFactory : IWrapperFactory
    {
        /// <summary>
        /// Set by Initialise; until that runs, GetTypeFor and EmitTypeFor have no class source or
        /// module and fail with NullReferenceException.
        /// </summary>
        IDelphiClassInfoFactory _delphiClassInfoSource;
        AssemblyBuilder _assemblyBuilder;
        ModuleBuilder _moduleBuilder;

        /// <summary>
        /// Finished wrapper types keyed by native class address; entries are never removed, so each
        /// address is emitted at most once per factory.
        /// </summary>
        Dictionary<Int32, Type> _generatedTypes = new Dictionary<int, Type>();
        /// <summary>
        /// Addresses whose type is being emitted right now; this list is also the lock object for
        /// GetTypeFor.
        /// </summary>
        List<Int32> _currentlyGeneratingTypes = new List<Int32>();


        public WrapperFactory()
        {
            _generatedTypes = new Dictionary<int, Type>();
        }

        /// <summary>
        /// Returns an existing wrapper unchanged, so wrapping twice is harmless. Otherwise it
        /// builds an instance of the type for ClassAddr around Target.
        /// </summary>
        public Object CreateWrapper(Object Target, int ClassAddr)
        {
            if (Target is BaseWrapperObject)
                return Target;

            Type typ = GetTypeFor(ClassAddr);

            if (!typeof(BaseWrapperObject).IsAssignableFrom(typ))
                throw new Exception("Cannot create a wrapper which is not a subclass of BaseWrapperObject");

            try
            {
                // Matches the (Object, WrapperFactory) constructor, which AddConstructor emits on
                // every generated type and which BaseWrapperObject itself declares.
                return (BaseWrapperObject)Activator.CreateInstance(typ, Target, this);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows what the constructor raised, such as the InvalidCastException for a
                // target that is not IDispatch, instead of reflection's outer exception.
                if (e.InnerException != null)
                    throw e.InnerException;
                throw e;
            }
        }
        /// <summary>
        /// Uses AssemblyBuilderAccess.Run, so the generated types live only in memory for this
        /// process and are never saved.
        /// </summary>
        public void Initialise(IDelphiClassInfoFactory ClassInfoFactory)
        {
            _delphiClassInfoSource = ClassInfoFactory;
            AssemblyName assemblyName = new AssemblyName("RentaRel.GeneratedWrappers");
            _assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
            _moduleBuilder = _assemblyBuilder.DefineDynamicModule(assemblyName.Name + ".dll");
        }
        /// <summary>
        /// Builds the name from this class's namespace and the native class name, adding _0, _1 and
        /// so on while the dynamic assembly already reports that name. For class "TItem" taken
        /// once, the result is "…DelphiBridge.TItem_0".
        /// </summary>
        private string UniqueTypeName(IDelphiClassInfo classInfo)
        {
            string result = string.Format("{0}.{1}", GetType().Namespace, classInfo.Name);

            int index = 0;
            while (_moduleBuilder.Assembly.GetType(result) != null)
            {
                result = string.Format("{0}.{1}_{2}", GetType().Namespace, classInfo.Name, index);
                index++;
            }

            return result;
        }

        /// <summary>
        /// Example: class A has a property of type A. GetTypeFor(A) marks A as in progress, and
        /// EmitTypeFor reaches AddProperty, whose GetTypeFor(A) returns BaseWrapperObject, so the
        /// property is declared with that base type. At run time the getter still yields an A
        /// wrapper, because CreateWrapper finds A in the cache by then.
        /// </summary>
        Type GetTypeFor(int classAddr)
        {
            // The lock is reentrant, so the nested GetTypeFor calls made by EmitTypeFor on the
            // same thread enter again without blocking.
            lock (_currentlyGeneratingTypes)
            {
                if(!_generatedTypes.ContainsKey(classAddr))
                {
                    // if we're currently generating this type, then return the 
                    // base type, type generation will be completed afterwards
                    // this is to support recursive data structures
                    if (_currentlyGeneratingTypes.Contains(classAddr))
                        return typeof(BaseWrapperObject);
                    _currentlyGeneratingTypes.Add(classAddr);
                    // The finally clears the in-progress mark even when fetching metadata or
                    // emitting throws. Nothing is cached in that case, so a later call retries the
                    // whole emission.
                    try
                    {
                        IDelphiClassInfo classInfo = _delphiClassInfoSource.GetClassInfo(classAddr);
                        _generatedTypes.Add(classAddr, EmitTypeFor(classInfo));
                    }
                    finally
                    {
                        _currentlyGeneratingTypes.Remove(classAddr);
                    }
                }

                return _generatedTypes[classAddr];
            }
        }
        /// <summary>
        /// Defines a public type under a unique name, adds the forwarding constructor, then every
        /// property and then every method in index order, and finally bakes the type with
        /// CreateType.
        /// </summary>
        Type EmitTypeFor(IDelphiClassInfo classInfo)
        {
            Type baseType = typeof(BaseWrapperObject);
            TypeBuilder newWrapper = _moduleBuilder.DefineType(UniqueTypeName(classInfo), TypeAttributes.Public, baseType);
            AddConstructor(newWrapper);

            IReadOnlyCollection properties = classInfo.Properties;

            for (int i = 0; i < properties.Count; i++)
            {
                IDelphiPropertyInfo info = (IDelphiPropertyInfo)properties.GetItem(i);
                AddProperty(newWrapper, info);
            }
            IReadOnlyCollection methods = classInfo.Methods;
            for (int i = 0; i < methods.Count; i++)
            {
                IDelphiMethodInfo info = (IDelphiMethodInfo)methods.GetItem(i);
                AddMethod(newWrapper, info);
            }

            return newWrapper.CreateType();
        }

        /// <summary>
        /// The emitted body loads this, the target and the factory, then calls the base
        /// constructor, so each generated type is built exactly as BaseWrapperObject expects.
        /// </summary>
        private void AddConstructor(TypeBuilder newWrapper)
        {
            Type baseType = typeof(BaseWrapperObject);
            Type[] parameters = new Type[] { typeof(Object), typeof(WrapperFactory) }; 
            ConstructorBuilder ctorBuilder = newWrapper.DefineConstructor(MethodAttributes.Public, 
                CallingConventions.Standard, parameters );
            ILGenerator il = ctorBuilder.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, baseType.GetConstructor(parameters) );
            il.Emit(OpCodes.Ret);
        }
        /// <summary>
        /// Emits one property with optional getter and setter that forward by name to
        /// BaseWrapperObject's non-public GetProperty and SetProperty.
        /// </summary>
        private void AddProperty(TypeBuilder newWrapper, IDelphiPropertyInfo info)
        {
            Type propType = typeof(BaseWrapperObject);
            
            // A nonzero ClassAddr gives a generated wrapper type, and otherwise TypeName names a
            // System type; for example, "Int32" becomes System.Int32.
            Type writeType = info.ClassAddr != 0 ? GetTypeFor(info.ClassAddr) : GetBasicType(info.TypeName);

            PropertyBuilder pb = newWrapper.DefineProperty(info.Name, PropertyAttributes.HasDefault, writeType, null);
            MethodAttributes accessAttrs = MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName;

            if (info.CanGet)
            {
                MethodBuilder getMethodBuilder = newWrapper.DefineMethod("get_" + info.Name, accessAttrs, writeType, null);
                ILGenerator getIL = getMethodBuilder.GetILGenerator();
                getIL.Emit(OpCodes.Ldarg_0);
                getIL.Emit(OpCodes.Ldstr, info.Name);
                // Passes the class address as resultClass, so GetProperty wraps object results and
                // a 0 for plain values leaves them as returned.
                getIL.Emit(OpCodes.Ldc_I4, info.ClassAddr);
                getIL.Emit(OpCodes.Call, propType.GetMethod("GetProperty", BindingFlags.Instance | BindingFlags.NonPublic));
                // GetProperty returns Object, so primitives such as Int32 are unboxed to match the
                // declared type; reference types are returned without any conversion.
                if (writeType.IsPrimitive)
                    getIL.Emit(OpCodes.Unbox_Any, writeType);
                getIL.Emit(OpCodes.Ret);
                pb.SetGetMethod(getMethodBuilder);
            }

            if (info.CanSet)
            {
                MethodBuilder setMethodBuilder = newWrapper.DefineMethod("set_" + info.Name, accessAttrs, null, new Type[] { writeType });
                ILGenerator setIL = setMethodBuilder.GetILGenerator();
                setIL.Emit(OpCodes.Ldarg_0);
                setIL.Emit(OpCodes.Ldstr, info.Name);
                setIL.Emit(OpCodes.Ldarg_1);
                // Primitive values are boxed because SetProperty takes Object.
                if (writeType.IsPrimitive)
                    setIL.Emit(OpCodes.Box, writeType);
                setIL.Emit(OpCodes.Call, propType.GetMethod("SetProperty", BindingFlags.Instance | BindingFlags.NonPublic));
                setIL.Emit(OpCodes.Ret);
                pb.SetSetMethod(setMethodBuilder);
            }
        }
        /// <summary>
        /// Resolves a bare type name by prefixing "System." and asking Type.GetType. A null result
        /// and any exception thrown by the lookup both end in the same "Could not find type"
        /// exception.
        /// </summary>
        private static Type GetBasicType(string typeName)
        {
            try
            {
                Type t = Type.GetType("System." + typeName);
                if (t != null) return t;
            }
            catch
            {
            }
            throw new Exception("Could not find type for " + typeName);
        }
        /// <summary>
        /// Chooses a generated wrapper type for a nonzero address, a System type for a non-empty
        /// name, and null when neither is given, which DefineMethod takes as a void return.
        /// </summary>
        private Type GetType(int classAddr, string baseTypeName)
        {
            if (classAddr != 0)
                return GetTypeFor(classAddr);
            if (!string.IsNullOrEmpty(baseTypeName))
                return GetBasicType(baseTypeName);
            return null;
        }
        /// <summary>
        /// Emits a method that copies its arguments into an Object[] and calls InvokeMethod with
        /// the method name and ResultClassAddr. DispParams later reverses that array, so the native
        /// side receives the arguments in their declared order.
        /// </summary>
        private void AddMethod(TypeBuilder newWrapper, IDelphiMethodInfo info)
        {
            Type methType = typeof(BaseWrapperObject);
            Type resultType = GetType(info.ResultClassAddr, info.ResultTypeName);
            Type[] parameterTypes = new Type [info.Parameters.Count];
            for (int i = 0; i < parameterTypes.Length; i++)
            {
                IDelphiParameterInfo pInfo = (IDelphiParameterInfo)info.Parameters.GetItem(i);
                parameterTypes[i] = GetType(pInfo.ClassAddr, pInfo.TypeName);
            }
            MethodBuilder methodBuilder = newWrapper.DefineMethod(info.Name, MethodAttributes.Public, resultType, parameterTypes);
            ILGenerator il = methodBuilder.GetILGenerator();

            // Local 0 holds the argument array, sized to the native parameter count.
            il.DeclareLocal(typeof(Object[]));
            il.Emit(OpCodes.Ldc_I4, info.Parameters.Count);
            il.Emit(OpCodes.Newarr, typeof(Object));
            il.Emit(OpCodes.Stloc_0);

            for (int i = 0; i < parameterTypes.Length; i++)
            {
                il.Emit(OpCodes.Ldloc, 0);
                il.Emit(OpCodes.Ldc_I4, i);
                // Argument 0 is this, so parameter i is loaded from argument i+1 and primitives
                // are boxed before they are stored.
                il.Emit(OpCodes.Ldarg, i+1);
                if (parameterTypes[i].IsPrimitive)
                    il.Emit(OpCodes.Box, parameterTypes[i]);
                il.Emit(OpCodes.Stelem, typeof(Object));
            }

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, info.Name);
            il.Emit(OpCodes.Ldloc, 0);
            il.Emit(OpCodes.Ldc_I4, info.ResultClassAddr);
            il.EmitCall(OpCodes.Call, methType.GetMethod("InvokeMethod", BindingFlags.Instance | BindingFlags.NonPublic), null);

            // A void method drops InvokeMethod's result, and a primitive result is unboxed. For
            // example, an Int32 return becomes Unbox_Any Int32, while a string or wrapper return
            // is passed back as is.
            if (resultType == null)
                il.Emit(OpCodes.Pop);
            else if (resultType.IsPrimitive)
                il.Emit(OpCodes.Unbox_Any, resultType);
            il.Emit(OpCodes.Ret);
        }
    }

}
