/*
 * Merges one Cecil module (the full source) into another (the game's destination) in place,
 * keeping every definition the destination already has and adding only what is missing. Run works
 * in ordered passes: it creates empty shells for missing types, then sets their bases and
 * constraints, then adds fields and method signatures, then interfaces, properties, events,
 * overrides and attributes, then method bodies and static initialisers, and finally type
 * forwarders. The passes share _types, _newTypes and _clonedMethods, and later passes look up what
 * earlier ones registered. Source references are rebound through MapType, MapMethod and MapField.
 * Failures on overrides, bodies and static initialisers go into Warnings instead of stopping the
 * merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace NomadUnityCompat;

/// 将完整 Unity 引擎程序集并入游戏自带裁剪骨架的原位合并器。
/// 规则：骨架优先（类型已存在则保留骨架定义），只补不删；新增类型/成员
/// 渗入原类型；方法体整条搬运（引用重绑到目标程序集）；新增静态字段若
/// 骨架类型有静态构造则把其静态构造体搬成部分静态构造挂到骨架类型上
///（否则新字段保持默认值）；Unity 侧转发类型保留。
public sealed class UnityMerger
{
    /// <summary>
    /// The destination module, which is modified in place; _src is only read from.
    /// </summary>
    private readonly ModuleDefinition _dst;
    private readonly ModuleDefinition _src;

    /// <summary>
    /// Full type name to destination definition, holding both pre-existing skeleton types and new
    /// shells. MapType resolves every source-local type through this map, so a name missing here
    /// makes MapType throw.
    /// </summary>
    private readonly Dictionary<string, TypeDefinition> _types
        = new Dictionary<string, TypeDefinition>(StringComparer.Ordinal);
    /// <summary>
    /// Shells created in pass 1. Membership decides whether added members are counted on their own,
    /// whether type-level attributes are copied, and whether the partial static constructor logic
    /// applies.
    /// </summary>
    private readonly HashSet<TypeDefinition> _newTypes = new HashSet<TypeDefinition>();
    /// <summary>
    /// Source method to its destination clone. FindMethod checks this first, and the static
    /// initialiser pass uses it to tell whether a source static constructor was already cloned
    /// whole.
    /// </summary>
    private readonly Dictionary<MethodDefinition, MethodDefinition> _clonedMethods
        = new Dictionary<MethodDefinition, MethodDefinition>();
    /// <summary>
    /// Static, non-literal fields added by the merge; AddPartialCctor keeps stores only to fields
    /// in this set.
    /// </summary>
    private readonly HashSet<FieldDefinition> _newStaticFields = new HashSet<FieldDefinition>();
    /// <summary>
    /// Kept so field attributes can be copied after every type has its members, when attribute
    /// constructors and arguments can be resolved.
    /// </summary>
    private readonly List<(FieldDefinition Src, FieldDefinition Dst)> _addedFields
        = new List<(FieldDefinition, FieldDefinition)>();

    /// <summary>
    /// Members added to a newly created type are not counted here; only the type itself counts in
    /// TypesAdded.
    /// </summary>
    public int TypesAdded, MethodsAdded, FieldsAdded, PropertiesAdded, EventsAdded, ForwardersAdded;
    public readonly List<string> Warnings = new List<string>();

    public int Total => TypesAdded + MethodsAdded + FieldsAdded + PropertiesAdded + EventsAdded + ForwardersAdded;

    private TypeReference _typeOwner;
    private MethodReference _methodOwner;

    private UnityMerger(ModuleDefinition dst, ModuleDefinition src) { _dst = dst; _src = src; }

    /// <summary>
    /// Mutates game's main module in place and returns the merger so the caller can read the
    /// counters and Warnings; saving the assembly is left to the caller.
    /// </summary>
    public static UnityMerger Merge(AssemblyDefinition game, AssemblyDefinition full)
    {
        var m = new UnityMerger(game.MainModule, full.MainModule);
        m.Run();
        return m;
    }

    private void Run()
    {
        // Registering every existing type first, nested ones included, is what makes skeleton
        // definitions win over source ones with the same full name.
        foreach (var t in AllTypes(_dst.Types))
            _types[t.FullName] = t;
        // Materialised because the source types are walked by several passes.
        var srcTypes = AllTypes(_src.Types).ToList();

        // pass 1: shell any type that doesn't exist
        foreach (var t in srcTypes)
        {
            // The module type is never merged, and names already in the destination are never
            // replaced.
            if (t.Name == "<Module>" || _types.ContainsKey(t.FullName))
                continue;
            // Only name and attributes are set here; base types are set in the next pass, once
            // every shell exists, so a base that is itself a new type can be resolved.
            var shell = new TypeDefinition(t.Namespace, t.Name, t.Attributes);
            if (t.IsNested)
            {
                // AllTypes yields a declaring type before its nested types, so a parent shelled
                // earlier in this loop is already registered. If the parent was skipped, the
                // nested type is skipped too, and any later reference to it makes MapType throw.
                if (!_types.TryGetValue(t.DeclaringType.FullName, out var decl)) continue;
                decl.NestedTypes.Add(shell);
            }
            else
                _dst.Types.Add(shell);
            // Generic parameters are copied by position so placeholders from MapType line up;
            // their constraints are added in pass 1.5.
            foreach (var gp in t.GenericParameters)
                shell.GenericParameters.Add(new GenericParameter(gp.Name, shell) { Attributes = gp.Attributes });
            _types[t.FullName] = shell;
            _newTypes.Add(shell);
            TypesAdded++;
        }

        // pass 1.5: bases, layout, generic constraints for new types
        foreach (var t in srcTypes)
        {
            // Only new shells get bases, layout and constraints; existing skeleton types keep
            // their own.
            if (!_types.TryGetValue(t.FullName, out var d) || !_newTypes.Contains(d)) continue;
            if (t.BaseType != null) d.BaseType = MapType(t.BaseType);
            d.PackingSize = t.PackingSize;
            d.ClassSize = t.ClassSize;
            CopyGenericConstraints(t.GenericParameters, d.GenericParameters);
        }

        // pass 2: members + method shells
        var methodPairs = new List<(MethodDefinition s, MethodDefinition d)>();
        foreach (var t in srcTypes)
        {
            if (!_types.TryGetValue(t.FullName, out var d)) continue;

            // Fields are matched by name only, so a skeleton field with the same name but a
            // different type is left as it is.
            var fieldsSeen = new HashSet<string>(d.Fields.Select(f => f.Name), StringComparer.Ordinal);
            foreach (var f in t.Fields)
            {
                if (fieldsSeen.Contains(f.Name)) continue;
                var fd = new FieldDefinition(f.Name, f.Attributes, MapType(f.FieldType));
                if (f.HasConstant) fd.Constant = f.Constant;
                // Copies RVA data, such as the bytes behind static array initialisers.
                if (f.InitialValue != null && f.InitialValue.Length > 0) fd.InitialValue = f.InitialValue;
                if (f.HasLayoutInfo) fd.Offset = f.Offset;
                if (f.HasMarshalInfo) fd.MarshalInfo = f.MarshalInfo;
                d.Fields.Add(fd);
                _addedFields.Add((f, fd));
                // Literal constants have no storage to initialise, so only real static fields are
                // tracked for the partial static constructor.
                if (fd.IsStatic && !fd.IsLiteral) _newStaticFields.Add(fd);
                if (!_newTypes.Contains(d)) FieldsAdded++;
            }

            // Methods are matched by MethodKey, which covers name, generic arity, parameter types,
            // return type and static-ness; for example static int Foo(string) gives
            // "Foo(System.String)System.Int32s", so an instance overload with the same parameters
            // is a different key.
            var methodsSeen = new HashSet<string>(d.Methods.Select(MethodKey), StringComparer.Ordinal);
            foreach (var m in t.Methods)
            {
                if (methodsSeen.Contains(MethodKey(m))) continue;
                // When the skeleton already has a static constructor, the source one is not
                // cloned; because it then stays out of _clonedMethods, pass 4 may splice its body
                // in as a partial static constructor.
                if (m.IsConstructor && m.IsStatic &&
                    d.Methods.Any(x => x.IsConstructor && x.IsStatic))
                    continue; // we'll add a partial cctor instead
                // Only the signature is built now; bodies wait for pass 4 so that calls to any
                // method, in any type, can be resolved.
                var sh = CloneMethodShell(m, d);
                d.Methods.Add(sh);
                _clonedMethods[m] = sh;
                methodPairs.Add((m, sh));
                if (!_newTypes.Contains(d)) MethodsAdded++;
            }
        }

        // pass 3: interfaces, properties, events; METHOD OVERRIDES; custom attributes
        foreach (var t in srcTypes)
        {
            if (!_types.TryGetValue(t.FullName, out var d)) continue;

            // Interfaces are compared by TypeKey, so two instantiations of one generic interface
            // with different arguments are both kept.
            var ifaceSeen = new HashSet<string>(d.Interfaces.Select(i => TypeKey(i.InterfaceType)), StringComparer.Ordinal);
            foreach (var i in t.Interfaces)
                if (ifaceSeen.Add(TypeKey(i.InterfaceType)))
                    d.Interfaces.Add(new InterfaceImplementation(MapType(i.InterfaceType)));

            var propsSeen = new HashSet<string>(d.Properties.Select(p => p.Name), StringComparer.Ordinal);
            foreach (var p in t.Properties)
            {
                if (propsSeen.Contains(p.Name)) continue;
                // Accessors are looked up among the destination methods; when the skeleton already
                // had the accessor, the match is by MethodKey, and the result is null if nothing
                // matches.
                var np = new PropertyDefinition(p.Name, p.Attributes, MapType(p.PropertyType))
                {
                    GetMethod = p.GetMethod != null ? FindMethod(d, p.GetMethod) : null,
                    SetMethod = p.SetMethod != null ? FindMethod(d, p.SetMethod) : null,
                };
                if (p.HasConstant) np.Constant = p.Constant;
                d.Properties.Add(np);
                CopyAttributes(p, np);
                if (!_newTypes.Contains(d)) PropertiesAdded++;
            }

            var eventsSeen = new HashSet<string>(d.Events.Select(e => e.Name), StringComparer.Ordinal);
            foreach (var e in t.Events)
            {
                if (eventsSeen.Contains(e.Name)) continue;
                var ne = new EventDefinition(e.Name, e.Attributes, MapType(e.EventType))
                {
                    AddMethod = e.AddMethod != null ? FindMethod(d, e.AddMethod) : null,
                    RemoveMethod = e.RemoveMethod != null ? FindMethod(d, e.RemoveMethod) : null,
                    InvokeMethod = e.InvokeMethod != null ? FindMethod(d, e.InvokeMethod) : null,
                };
                d.Events.Add(ne);
                CopyAttributes(e, ne);
                if (!_newTypes.Contains(d)) EventsAdded++;
            }

            // Type-level attributes are copied only for new shells, leaving skeleton types with
            // their own set.
            if (_newTypes.Contains(d))
                CopyAttributes(t, d);
        }
        foreach (var (s, d) in _addedFields)
            CopyAttributes(s, d);
        // 覆盖:新增方法的覆盖关系必须带上,否则 Unity 的 override 永远不会被调到
        foreach (var (s, d) in methodPairs)
        {
            // A failing override is recorded and dropped, and the rest of the method's overrides
            // are still added.
            foreach (var ov in s.Overrides)
            {
                try { d.Overrides.Add(MapMethod(ov)); }
                catch (Exception ex) { Warnings.Add($"override {s.FullName}: {ex.Message}"); }
            }
            CopyAttributes(s, d);
            CopyAttributes(s.MethodReturnType, d.MethodReturnType);
            // Parameter lists correspond by index because CloneMethodShell copied them in order.
            for (int i = 0; i < s.Parameters.Count; i++)
                CopyAttributes(s.Parameters[i], d.Parameters[i]);
        }

        // pass 4: bodies and initializers
        foreach (var (s, d) in methodPairs)
        {
            // Abstract, runtime-implemented and P/Invoke methods have no body to copy.
            if (!s.HasBody) continue;
            try { CopyBody(s, d); }
            catch (Exception ex)
            {
                Warnings.Add($"body {s.FullName}: {ex.Message}");
                // A body that failed part way is replaced by a fresh one that only throws
                // MissingMethodException, so the type still loads and the failure shows up only
                // when the method is called.
                d.Body = new MethodBody(d);
                ThrowBody(d, $"Nomad Unity Compatibility couldn't restore {s.FullName}");
            }
        }
        foreach (var t in srcTypes)
        {
            // Only skeleton types are handled here; new types already got the whole source static
            // constructor cloned in pass 2.
            if (!_types.TryGetValue(t.FullName, out var d) || _newTypes.Contains(d)) continue;
            var scc = t.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic);
            var dcc = d.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic);
            // The splice happens only when both types have a static constructor, the source one
            // was not cloned, and the skeleton type gained at least one new static field. A
            // skeleton type with its own static constructor that gains a static field X therefore
            // gets X initialised by the source code.
            if (scc != null && dcc != null && !_clonedMethods.ContainsKey(scc)
                && d.Fields.Any(f => _newStaticFields.Contains(f)))
            {
                try { AddPartialCctor(scc, dcc, d); }
                catch (Exception ex) { Warnings.Add($"static init {t.FullName}: {ex.Message}"); }
            }
        }

        // forwarders
        var exported = new HashSet<string>(_dst.ExportedTypes.Select(e => e.FullName), StringComparer.Ordinal);
        foreach (var e in _src.ExportedTypes)
        {
            // Only forwarders are copied, and names the destination already exports are skipped.
            if (!e.IsForwarder || exported.Contains(e.FullName)) continue;
            // Forwarders whose scope is not an assembly reference are skipped.
            var scope = e.Scope as AssemblyNameReference;
            if (scope == null) continue;
            // An existing destination reference is reused when the name matches, whatever its
            // version; otherwise one is added with the source's name and version.
            var dstScope = _dst.AssemblyReferences.FirstOrDefault(a => a.Name == scope.Name);
            if (dstScope == null)
            {
                dstScope = new AssemblyNameReference(scope.Name, scope.Version);
                _dst.AssemblyReferences.Add(dstScope);
            }
            _dst.ExportedTypes.Add(new ExportedType(e.Namespace, e.Name, _dst, dstScope)
            {
                Attributes = e.Attributes,
            });
            ForwardersAdded++;
        }
    }

    // ---------- method shells ----------

    private MethodDefinition CloneMethodShell(MethodDefinition s, TypeDefinition owner)
    {
        // The return type starts as void and is set once the method's generic parameters exist.
        var d = new MethodDefinition(s.Name, s.Attributes, _dst.TypeSystem.Void)
        {
            ImplAttributes = s.ImplAttributes,
            HasThis = s.HasThis,
            ExplicitThis = s.ExplicitThis,
            CallingConvention = s.CallingConvention,
            SemanticsAttributes = s.SemanticsAttributes,
        };
        // Generic parameters keep their source names and attributes; references to them inside the
        // signature are mapped by position.
        foreach (var gp in s.GenericParameters)
            d.GenericParameters.Add(new GenericParameter(gp.Name, d) { Attributes = gp.Attributes });
        d.ReturnType = MapType(s.ReturnType);
        foreach (var p in s.Parameters)
        {
            var np = new ParameterDefinition(p.Name, p.Attributes, MapType(p.ParameterType));
            if (p.HasConstant) np.Constant = p.Constant;
            if (p.HasMarshalInfo) np.MarshalInfo = p.MarshalInfo;
            d.Parameters.Add(np);
        }
        if (s.MethodReturnType.HasMarshalInfo) d.MethodReturnType.MarshalInfo = s.MethodReturnType.MarshalInfo;

        if (s.HasPInvokeInfo)
        {
            // The native module reference is reused by name, or added to the destination when
            // missing.
            var mref = _dst.ModuleReferences.FirstOrDefault(x => x.Name == s.PInvokeInfo.Module.Name);
            if (mref == null) { mref = new ModuleReference(s.PInvokeInfo.Module.Name); _dst.ModuleReferences.Add(mref); }
            d.PInvokeInfo = new PInvokeInfo(s.PInvokeInfo.Attributes, s.PInvokeInfo.EntryPoint, mref);
        }

        CopyGenericConstraints(s.GenericParameters, d.GenericParameters);
        return d;
    }

    private void CopyGenericConstraints(IList<GenericParameter> src, IList<GenericParameter> dst)
    {
        // Constraints are paired by index up to the shorter list, so extra parameters on either
        // side get none.
        for (int i = 0; i < src.Count && i < dst.Count; i++)
            foreach (var c in src[i].Constraints)
                dst[i].Constraints.Add(new GenericParameterConstraint(MapType(c.ConstraintType)));
    }

    /// <summary>
    /// Prefers the clone made in pass 2; otherwise falls back to a destination method with the same
    /// MethodKey, or null.
    /// </summary>
    private MethodDefinition FindMethod(TypeDefinition d, MethodDefinition s)
    {
        if (_clonedMethods.TryGetValue(s, out var m)) return m;
        var key = MethodKey(s);
        return d.Methods.FirstOrDefault(x => MethodKey(x) == key);
    }

    // ---------- method bodies ----------

    private void CopyBody(MethodDefinition s, MethodDefinition d)
    {
        // Two phases: every source instruction first gets a clone, and only then are operands
        // filled in, so a branch can point to a later instruction whose clone already exists.
        var sb = s.Body;
        var db = d.Body;
        db.InitLocals = sb.InitLocals;

        foreach (var v in sb.Variables)
            db.Variables.Add(new VariableDefinition(MapType(v.VariableType)));

        var map = new Dictionary<Instruction, Instruction>();
        var clones = new List<Instruction>();
        foreach (var ins in sb.Instructions)
        {
            // Creating with Nop and then setting the opcode avoids Create's check that an opcode
            // needing an operand gets one, since operands are filled in later.
            var c = Instruction.Create(OpCodes.Nop);
            c.OpCode = ins.OpCode; // 先占位，操作数再填
            map[ins] = c;
            clones.Add(c);
        }
        // Clones are in the same order as the source instructions, so index i pairs each clone
        // with its original.
        for (int i = 0; i < clones.Count; i++)
            clones[i].Operand = MapOperand(sb.Instructions[i].Operand, sb, db, map);
        foreach (var c in clones) db.Instructions.Add(c);

        foreach (var eh in sb.ExceptionHandlers)
        {
            // Handler boundaries are remapped to the cloned instructions and the catch type is
            // rebound to the destination.
            db.ExceptionHandlers.Add(new ExceptionHandler(eh.HandlerType)
            {
                TryStart = Get(map, eh.TryStart),
                TryEnd = Get(map, eh.TryEnd),
                HandlerStart = Get(map, eh.HandlerStart),
                HandlerEnd = Get(map, eh.HandlerEnd),
                FilterStart = Get(map, eh.FilterStart),
                CatchType = eh.CatchType != null ? MapType(eh.CatchType) : null,
            });
        }
    }

    /// <summary>
    /// A null boundary, such as FilterStart on a non-filter handler or an end that falls past the
    /// last instruction, stays null.
    /// </summary>
    private static Instruction Get(Dictionary<Instruction, Instruction> m, Instruction i)
        => i == null ? null : m[i];

    /// <summary>
    /// Branch targets and switch tables go through the instruction map, locals and parameters by
    /// index, and member and type tokens through the mapping methods. Strings and numbers pass
    /// through unchanged.
    /// </summary>
    private object MapOperand(object o, MethodBody sb, MethodBody db, Dictionary<Instruction, Instruction> map)
    {
        switch (o)
        {
            case null: return null;
            case Instruction i: return map[i];
            case Instruction[] arr: return arr.Select(x => map[x]).ToArray();
            // Locals were added in source order, so the index points to the matching destination
            // local.
            case VariableDefinition v: return db.Variables[v.Index];
            case ParameterDefinition p:
                // The this parameter is handled separately because it is not in the Parameters
                // list.
                return p == sb.ThisParameter ? db.ThisParameter : db.Method.Parameters[p.Index];
            case TypeReference tr: return MapType(tr);
            case MethodReference mr: return MapMethod(mr);
            case FieldReference fr: return MapField(fr);
            case CallSite cs:
            {
                // Calli signatures are rebuilt with mapped return and parameter types.
                var nc = new CallSite(MapType(cs.ReturnType)) { HasThis = cs.HasThis, ExplicitThis = cs.ExplicitThis, CallingConvention = cs.CallingConvention };
                foreach (var p in cs.Parameters)
                    nc.Parameters.Add(new ParameterDefinition(MapType(p.ParameterType)));
                return nc;
            }
            default:
                return o; // anything else: pass through
        }
    }

    private void AddPartialCctor(MethodDefinition srcCctor, MethodDefinition dstCctor, TypeDefinition d)
    {
        // Copies the source static constructor into a private static helper on the skeleton type,
        // removes stores to the skeleton's own static fields, and calls the helper from the
        // skeleton's static constructor.
        var part = new MethodDefinition("<NomadUnityCompat>cctor",
            MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig,
            _dst.TypeSystem.Void);
        d.Methods.Add(part);
        CopyBody(srcCctor, part);
        // 静态构造若以 ldsflda 引用骨架原有（非新增）的静态字段，则整体丢弃。
        if (part.Body.Instructions.Any(i =>
            i.OpCode == OpCodes.Ldsflda
            && i.Operand is FieldReference f
            && f.DeclaringType.FullName == d.FullName
            && !d.Fields.Any(x => x.Name == f.Name && _newStaticFields.Contains(x))))
        {
            d.Methods.Remove(part);
            Warnings.Add($"static init skipped for {d.FullName}");
            return;
        }
        // keep stsfld only for newly added static fields; others become pop
        foreach (var ins in part.Body.Instructions)
        {
            // Stsfld and pop both take one value off the stack, so the stack stays balanced. If
            // the source initialises old field A and new field B, only B is set and A keeps the
            // skeleton's value. Stores to fields of other types are kept.
            if (ins.OpCode == OpCodes.Stsfld && ins.Operand is FieldReference f
                && f.DeclaringType.FullName == d.FullName
                && !d.Fields.Any(x => x.Name == f.Name && _newStaticFields.Contains(x)))
            {
                ins.OpCode = OpCodes.Pop;
                ins.Operand = null;
            }
        }
        // call it at every return of the skeleton's cctor: the ret itself becomes the call, so
        // branches and leaves that target it run the call too
        var rets = dstCctor.Body.Instructions.Where(x => x.OpCode == OpCodes.Ret).ToList();
        var ilp = dstCctor.Body.GetILProcessor();
        foreach (var r in rets)
        {
            ilp.InsertAfter(r, Instruction.Create(OpCodes.Ret));
            r.OpCode = OpCodes.Call;
            r.Operand = part;
        }
    }

    private void ThrowBody(MethodDefinition m, string msg)
    {
        // Built by hand against the core library, because the constructor is
        // MissingMethodException(string).
        var ctor = new MethodReference(".ctor", _dst.TypeSystem.Void,
            new TypeReference("System", "MissingMethodException", _dst, _dst.TypeSystem.CoreLibrary))
            { HasThis = true };
        ctor.Parameters.Add(new ParameterDefinition(_dst.TypeSystem.String));
        var ilp = m.Body.GetILProcessor();
        ilp.Append(Instruction.Create(OpCodes.Ldstr, msg));
        ilp.Append(Instruction.Create(OpCodes.Newobj, ctor));
        ilp.Append(Instruction.Create(OpCodes.Throw));
    }

    // ---------- attributes ----------

    private void CopyAttributes(ICustomAttributeProvider s, ICustomAttributeProvider d)
    {
        // Attribute types the destination already carries are not copied; an attribute whose
        // constructor or arguments cannot be mapped is dropped without a warning.
        if (!s.HasCustomAttributes) return;
        var seen = new HashSet<string>(d.CustomAttributes.Select(a => a.AttributeType.FullName), StringComparer.Ordinal);
        foreach (var a in s.CustomAttributes)
        {
            if (seen.Contains(a.AttributeType.FullName)) continue;
            try
            {
                var na = new CustomAttribute(MapMethod(a.Constructor));
                foreach (var arg in a.ConstructorArguments)
                    na.ConstructorArguments.Add(MapArg(arg));
                foreach (var arg in a.Fields)
                    na.Fields.Add(new CustomAttributeNamedArgument(arg.Name, MapArg(arg.Argument)));
                foreach (var arg in a.Properties)
                    na.Properties.Add(new CustomAttributeNamedArgument(arg.Name, MapArg(arg.Argument)));
                d.CustomAttributes.Add(na);
            }
            catch { /* 属性解析失败不影响功能 */ }
        }
    }

    /// <summary>
    /// Type values and nested arguments, including boxed arguments and arrays, are remapped
    /// recursively; primitive and string values are passed through as they are.
    /// </summary>
    private CustomAttributeArgument MapArg(CustomAttributeArgument a)
    {
        var val = a.Value;
        if (val is TypeReference tr) val = MapType(tr);
        else if (val is CustomAttributeArgument inner) val = MapArg(inner);
        else if (val is CustomAttributeArgument[] arr) val = arr.Select(MapArg).ToArray();
        return new CustomAttributeArgument(MapType(a.Type), val);
    }

    // ---------- type / member mapping ----------

    /// 是否定义在待合并的 Unity 程序集内
    private bool IsLocal(TypeReference t)
    {
        // A type counts as local when its scope is the source module, or when it is a definition
        // inside that module.
        if (t.Scope is ModuleDefinition smod && smod == _src) return true;
        return t is TypeDefinition def && def.Module == _src;
    }

    /// <summary>
    /// Composite types are rebuilt around their mapped element types, generic parameters become
    /// shared positional placeholders, source-local names resolve through _types, and anything else
    /// is imported into the destination.
    /// </summary>
    private TypeReference MapType(TypeReference t)
    {
        switch (t)
        {
            case GenericParameter gp:                   // T / ! / !! 占位符
                // For example, a method-level !!1 becomes M1 of the shared placeholder owner.
                return Positional(gp.Position, gp.Type);
            case ArrayType at:
            {
                var n = new ArrayType(MapType(at.ElementType), at.Rank);
                // Multi-dimensional arrays take the source bounds; rank 1 keeps the default single
                // dimension.
                if (at.Rank > 1)
                {
                    n.Dimensions.Clear();
                    foreach (var d in at.Dimensions) n.Dimensions.Add(d);
                }
                return n;
            }
            case ByReferenceType by:      return new ByReferenceType(MapType(by.ElementType));
            case PointerType pt:          return new PointerType(MapType(pt.ElementType));
            case PinnedType pin:          return new PinnedType(MapType(pin.ElementType));
            case RequiredModifierType rm: return new RequiredModifierType(MapType(rm.ModifierType), MapType(rm.ElementType));
            case OptionalModifierType om: return new OptionalModifierType(MapType(om.ModifierType), MapType(om.ElementType));
            case SentinelType st:         return new SentinelType(MapType(st.ElementType));
            case GenericInstanceType gi:
            {
                var n = new GenericInstanceType(MapType(gi.ElementType));
                foreach (var a in gi.GenericArguments)
                    n.GenericArguments.Add(MapType(a));
                return n;
            }
            case FunctionPointerType fp:
            {
                var n = new FunctionPointerType();
                n.ReturnType = MapType(fp.ReturnType);
                n.HasThis = fp.HasThis;
                n.ExplicitThis = fp.ExplicitThis;
                n.CallingConvention = fp.CallingConvention;
                foreach (var p in fp.Parameters)
                    n.Parameters.Add(new ParameterDefinition(MapType(p.ParameterType)));
                return n;
            }
        }

        if (IsLocal(t))
        {
            if (_types.TryGetValue(t.FullName, out var def))
                return def;
            // This is reached, for example, for a nested type that pass 1 skipped because its
            // parent was missing.
            throw new InvalidOperationException($"type not found: {t.FullName}");
        }
        return _dst.ImportReference(t);
    }

    private MethodReference MapMethod(MethodReference m)
    {
        if (m is GenericInstanceMethod gim)
        {
            // The element method is mapped first and then the generic arguments.
            var n = new GenericInstanceMethod(MapMethod(gim.ElementMethod));
            foreach (var a in gim.GenericArguments) n.GenericArguments.Add(MapType(a));
            return n;
        }

        var dt = MapType(m.DeclaringType);
        // When the declaring type is a plain local type, the call binds to the destination
        // definition with the same MethodKey, which may be the skeleton's own method. Generic
        // instance declaring types fall through and get a new reference.
        if (dt is TypeDefinition dd && IsPlainLocal(m.DeclaringType))
        {
            var key = MethodKey(m);
            var found = dd.Methods.FirstOrDefault(x => MethodKey(x) == key);
            if (found != null) return found;
            throw new InvalidOperationException($"method not found: {m.FullName}");
        }

        var mr = new MethodReference(m.Name, _dst.TypeSystem.Void, dt)
        {
            HasThis = m.HasThis,
            ExplicitThis = m.ExplicitThis,
            CallingConvention = m.CallingConvention,
        };
        // Generic parameters go on before the return and parameter types are mapped.
        foreach (var gp in m.GenericParameters) mr.GenericParameters.Add(new GenericParameter(gp.Name, mr));
        mr.ReturnType = MapType(m.ReturnType);
        foreach (var p in m.Parameters)
            mr.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, MapType(p.ParameterType)));
        return mr;
    }

    private bool IsPlainLocal(TypeReference t)
        => t is not TypeSpecification && IsLocal(t);

    private FieldReference MapField(FieldReference f)
    {
        var dt = MapType(f.DeclaringType);
        if (dt is TypeDefinition dd && IsPlainLocal(f.DeclaringType))
        {
            // Fields resolve by name only, matching how pass 2 decided which fields already
            // existed.
            var found = dd.Fields.FirstOrDefault(x => x.Name == f.Name);
            if (found != null) return found;
            throw new InvalidOperationException($"field not found: {f.FullName}");
        }
        return new FieldReference(f.Name, MapType(f.FieldType), dt);
    }

    /// 类型级（T0/T1）与方法级（M0/M1）泛型参数的共享占位符。
    private GenericParameter Positional(int position, GenericParameterType kind)
    {
        if (_typeOwner == null)
        {
            _typeOwner = new TypeReference("", "<NomadUnityCompatT>", _dst, null);
            _methodOwner = new MethodReference("<NomadUnityCompatM>", _dst.TypeSystem.Void, _typeOwner);
        }
        var coll = kind == GenericParameterType.Type
            ? _typeOwner.GenericParameters
            : _methodOwner.GenericParameters;
        while (coll.Count <= position)
            coll.Add(kind == GenericParameterType.Type
                ? new GenericParameter("T" + coll.Count, _typeOwner)
                : new GenericParameter("M" + coll.Count, _methodOwner));
        return coll[position];
    }

    // ---------- keys ----------

    public static string MethodKey(MethodReference m)
        => m.Name
         + (m.HasGenericParameters ? "`" + m.GenericParameters.Count : "")
         + "(" + string.Join(",", m.Parameters.Select(p => TypeKey(p.ParameterType)).ToArray()) + ")"
         + TypeKey(m.ReturnType)
         + (m.HasThis ? "" : "s");

    /// <summary>
    /// Generic parameters become "!n" or "!!n", modifiers, pins and sentinels are dropped, and
    /// every function pointer gives "fnptr". For example, int[,] becomes "System.Int32[,]" and
    /// Dictionary&lt;string, T&gt; with a type-level T gives
    /// "System.Collections.Generic.Dictionary`2&lt;System.String,!0&gt;".
    /// </summary>
    public static string TypeKey(TypeReference t)
    {
        switch (t)
        {
            case GenericParameter gp:        return (gp.Type == GenericParameterType.Type ? "!" : "!!") + gp.Position;
            case ArrayType at:               return TypeKey(at.ElementType) + "[" + new string(',', at.Rank - 1) + "]";
            case ByReferenceType by:         return TypeKey(by.ElementType) + "&";
            case PointerType pt:             return TypeKey(pt.ElementType) + "*";
            case PinnedType pin:             return TypeKey(pin.ElementType);
            case RequiredModifierType rm:    return TypeKey(rm.ElementType);
            case OptionalModifierType om:    return TypeKey(om.ElementType);
            case SentinelType st:            return TypeKey(st.ElementType);
            case GenericInstanceType gi:     return TypeKey(gi.ElementType) + "<" + string.Join(",", gi.GenericArguments.Select(TypeKey).ToArray()) + ">";
            case FunctionPointerType:        return "fnptr";
            default:                         return t.FullName;
        }
    }

    /// 递归列出所有类型（含嵌套类型）
    private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types)
    {
        // Depth first, with each type yielded before its nested types, which pass 1 relies on.
        foreach (var t in types)
        {
            yield return t;
            foreach (var n in AllTypes(t.NestedTypes))
                yield return n;
        }
    }
}
