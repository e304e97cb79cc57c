// Stand-in for MonoMod.RuntimeDetour.ILHook (MonoMod cannot be had here), written on Harmony: a transpiler turns
// the method's instructions into Mono.Cecil instructions, runs the manipulators over them and turns them back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MonoMod.Cil;
using Cecil = Mono.Cecil.Cil;

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        private static readonly Dictionary<MethodBase, List<ILContext.Manipulator>> manipulators = new();
        private static readonly Dictionary<short, Cecil.OpCode> cecilOps = typeof(Cecil.OpCodes).GetFields()
            .Select(f => (Cecil.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, OpCode> reflectionOps = typeof(OpCodes).GetFields()
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        private readonly MethodBase method;
        private readonly ILContext.Manipulator manipulator;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            this.method = method;
            this.manipulator = manipulator;
            if (!manipulators.TryGetValue(method, out List<ILContext.Manipulator> list))
                manipulators[method] = list = new List<ILContext.Manipulator>();
            list.Add(manipulator);
            if (list.Count == 1)
                Hook.Harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        public void Dispose()
        {
            if (!manipulators.TryGetValue(method, out List<ILContext.Manipulator> list) || !list.Remove(manipulator) || list.Count > 0)
                return;
            manipulators.Remove(method);
            Hook.Harmony.Unpatch(method, HarmonyPatchType.Transpiler, Hook.Harmony.Id);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original, ILGenerator generator)
        {
            List<CodeInstruction> code = instructions.ToList();
            var instrs = code.Select(c => ILContext.NewInstruction(cecilOps[c.opcode.Value], null)).ToList();
            var at = new Dictionary<Label, Cecil.Instruction>();
            for (int i = 0; i < code.Count; i++)
                foreach (Label l in code[i].labels)
                    at[l] = instrs[i];
            var blocks = new Dictionary<Cecil.Instruction, List<ExceptionBlock>>();
            for (int i = 0; i < code.Count; i++)
            {
                blocks[instrs[i]] = code[i].blocks;
                // Operands other than labels pass through as Harmony gives them, which are
                // reflection objects such as FieldInfo and MethodInfo. Under MonoMod's ILHook,
                // manipulators see Mono.Cecil references such as FieldReference and
                // MethodReference instead.
                instrs[i].Operand = code[i].operand switch
                {
                    Label l => new ILLabel { Target = at[l] },
                    Label[] ls => ls.Select(l => new ILLabel { Target = at[l] }).ToArray(),
                    var o => o
                };
            }

            var il = new ILContext(original, instrs);
            foreach (ILContext.Manipulator m in manipulators[original].ToList())
                m(il);

            var labels = new Dictionary<Cecil.Instruction, Label>();
            Label LabelOf(ILLabel l) => labels.TryGetValue(l.Target, out Label x) ? x : labels[l.Target] = generator.DefineLabel();
            var result = il.Instrs.Select(i =>
            {
                OpCode op = i.OpCode.OperandType != Cecil.OperandType.ShortInlineBrTarget ? reflectionOps[i.OpCode.Value]
                    : reflectionOps.Values.First(o => o.Name == i.OpCode.Name[..^2]); // short branches in their long form
                return new CodeInstruction(op, i.Operand switch
                {
                    ILLabel l => LabelOf(l),
                    ILLabel[] ls => ls.Select(LabelOf).ToArray(),
                    var o => o
                }) { blocks = blocks.TryGetValue(i, out List<ExceptionBlock> b) ? b : new List<ExceptionBlock>() };
            }).ToList();
            for (int i = 0; i < result.Count; i++)
                if (labels.TryGetValue(il.Instrs[i], out Label l))
                    result[i].labels.Add(l);
            return result;
        }
    }
}

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public readonly MethodBase Method;
        public readonly List<Cecil.Instruction> Instrs;

        public ILContext(MethodBase method, List<Cecil.Instruction> instrs)
        {
            Method = method;
            Instrs = instrs;
        }

        public ILLabel DefineLabel() => new();

        internal static Cecil.Instruction NewInstruction(Cecil.OpCode opCode, object operand)
        {
            Cecil.Instruction instr = Cecil.Instruction.Create(Cecil.OpCodes.Nop);
            instr.OpCode = opCode;
            instr.Operand = operand;
            return instr;
        }
    }

    /// <summary>Points at the instruction it was marked before; branches carry it as their operand.</summary>
    public class ILLabel
    {
        public Cecil.Instruction Target;
    }

    public enum MoveType { Before, After }

    public class ILCursor
    {
        public readonly ILContext Context;

        /// <summary>The cursor sits before instruction Index.</summary>
        public int Index { get; set; }

        public ILCursor(ILContext context) => Context = context;

        private List<Cecil.Instruction> Instrs => Context.Instrs;

        private bool MatchesAt(int start, Func<Cecil.Instruction, bool>[] predicates) =>
            start >= 0 && start + predicates.Length <= Instrs.Count && predicates.Select((p, k) => p(Instrs[start + k])).All(b => b);

        private bool Goto(int start, int length, MoveType moveType)
        {
            if (start < 0)
                return false;
            Index = moveType == MoveType.Before ? start : start + length;
            return true;
        }

        public bool TryGotoNext(MoveType moveType, params Func<Cecil.Instruction, bool>[] predicates) =>
            Goto(Enumerable.Range(Index, Math.Max(0, Instrs.Count - Index)).FirstOrDefault(i => MatchesAt(i, predicates), -1), predicates.Length, moveType);

        public bool TryGotoPrev(MoveType moveType, params Func<Cecil.Instruction, bool>[] predicates) =>
            Goto(Enumerable.Range(0, Index).Reverse().FirstOrDefault(i => MatchesAt(i, predicates), -1), predicates.Length, moveType);

        public ILCursor GotoNext(MoveType moveType, params Func<Cecil.Instruction, bool>[] predicates) =>
            TryGotoNext(moveType, predicates) ? this : throw new KeyNotFoundException("No instruction run matches in " + Context.Method.Name);

        private void Emit(Cecil.OpCode opCode, object operand) => Instrs.Insert(Index++, ILContext.NewInstruction(opCode, operand));

        public void EmitLdarg0() => Emit(Cecil.OpCodes.Ldarg_0, null);
        public void EmitLdfld(FieldInfo field) => Emit(Cecil.OpCodes.Ldfld, field);
        public void EmitCallvirt(MethodBase method) => Emit(Cecil.OpCodes.Callvirt, method);
        public void EmitBrtrue(ILLabel label) => Emit(Cecil.OpCodes.Brtrue, label);
        public void EmitBeq(ILLabel label) => Emit(Cecil.OpCodes.Beq, label);
        /// <summary>
        /// This emits only a call to the delegate's method and drops its Target. MonoMod's
        /// EmitDelegate also carries the delegate's target, such as a closure or an instance, into
        /// the emitted code.
        /// </summary>
        public void EmitDelegate<T>(T del) where T : Delegate => Emit(Cecil.OpCodes.Call, del.Method);

        public void MarkLabel(ILLabel label) => label.Target = Instrs[Index];
    }

    public static class InstructionMatchers
    {
        private static bool Member<T>(Cecil.Instruction i, Cecil.OpCode op, string name) =>
            i.OpCode == op && i.Operand is MemberInfo m && m.DeclaringType == typeof(T) && m.Name == name;

        public static bool MatchCall<T>(this Cecil.Instruction i, string name) => Member<T>(i, Cecil.OpCodes.Call, name);
        public static bool MatchCallvirt<T>(this Cecil.Instruction i, string name) => Member<T>(i, Cecil.OpCodes.Callvirt, name);
        public static bool MatchLdsfld<T>(this Cecil.Instruction i, string name) => Member<T>(i, Cecil.OpCodes.Ldsfld, name);
        public static bool MatchLdfld<T>(this Cecil.Instruction i, string name) => Member<T>(i, Cecil.OpCodes.Ldfld, name);
        public static bool MatchClt(this Cecil.Instruction i) => i.OpCode == Cecil.OpCodes.Clt;
        public static bool MatchRet(this Cecil.Instruction i) => i.OpCode == Cecil.OpCodes.Ret;

        public static bool MatchLdcI4(this Cecil.Instruction i, int value) => i.OpCode.Name switch
        {
            "ldc.i4" or "ldc.i4.s" => Convert.ToInt32(i.Operand) == value,
            "ldc.i4.m1" => value == -1,
            var n => n.StartsWith("ldc.i4.") && n[7] - '0' == value
        };

        public static bool MatchBlt(this Cecil.Instruction i, out ILLabel label) => MatchBranch(i, Cecil.OpCodes.Blt, Cecil.OpCodes.Blt_S, out label);
        public static bool MatchBeq(this Cecil.Instruction i, out ILLabel label) => MatchBranch(i, Cecil.OpCodes.Beq, Cecil.OpCodes.Beq_S, out label);

        private static bool MatchBranch(Cecil.Instruction i, Cecil.OpCode op, Cecil.OpCode shortOp, out ILLabel label)
        {
            label = i.OpCode == op || i.OpCode == shortOp ? (ILLabel)i.Operand : null;
            return label != null;
        }
    }
}

namespace MonoMod.Utils
{
    public static class MethodExtensions
    {
        /// <summary>The MoveNext of the iterator class that the method's StateMachineAttribute names.</summary>
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method.GetCustomAttribute<System.Runtime.CompilerServices.StateMachineAttribute>()?.StateMachineType
                .GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    }
}
