// Stand-in for MonoMod.RuntimeDetour.Hook (MonoMod cannot be had here), written on Harmony: a call of the
// hooked method runs the newest hook, whose orig delegate runs the next older one, down to the method's body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        internal static readonly Harmony Harmony = new("MonoMod.Stand-in");
        private static readonly Dictionary<MethodBase, List<Hook>> chains = new();
        [ThreadStatic] private static MethodBase runBody;

        private readonly MethodBase from;
        private readonly Delegate to;

        /// <summary>
        /// Nothing here checks that the hook delegate's parameters and return type match the hooked
        /// method, so a mismatch only fails when the hooked method is called. MonoMod's Hook
        /// rejects a mismatched signature when the hook is built.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
            if (!chains.TryGetValue(from, out List<Hook> chain))
            {
                chains[from] = chain = new List<Hook>();
                bool isVoid = from is MethodInfo m && m.ReturnType == typeof(void);
                Harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook).GetMethod(isVoid ? nameof(VoidPrefix) : nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            chain.Add(this);
        }

        public void Dispose()
        {
            if (!chains.TryGetValue(from, out List<Hook> chain) || !chain.Remove(this) || chain.Count > 0)
                return;
            chains.Remove(from);
            Harmony.Unpatch(from, HarmonyPatchType.Prefix, Harmony.Id);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (runBody == __originalMethod)
            {
                runBody = null;
                return true;
            }
            __result = Run(__originalMethod, chains[__originalMethod].Count - 1, __originalMethod.IsStatic ? __args : [__instance, .. __args]);
            return false;
        }

        private static bool VoidPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object ignored = null;
            return Prefix(__originalMethod, __instance, __args, ref ignored);
        }

        /// <summary>Runs hook number <paramref name="index"/> of the chain, or the method's own body below 0.</summary>
        private static object Run(MethodBase method, int index, object[] args)
        {
            if (index < 0)
            {
                runBody = method;
                return method.IsStatic ? method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null)
                    : method.Invoke(args[0], BindingFlags.DoNotWrapExceptions, null, args[1..], null);
            }
            Delegate to = chains[method][index].to;
            Delegate orig = MakeDelegate(to.Method.GetParameters()[0].ParameterType, next => Run(method, index - 1, next));
            return to.Method.Invoke(to.Target, BindingFlags.DoNotWrapExceptions, null, [orig, .. args], null);
        }

        /// <summary>A delegate of the given type that hands its arguments, boxed, to <paramref name="body"/>.</summary>
        private static Delegate MakeDelegate(Type type, Func<object[], object> body)
        {
            MethodInfo invoke = type.GetMethod("Invoke");
            ParameterExpression[] ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(body),
                Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            return Expression.Lambda(type, invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType), ps).Compile();
        }
    }
}
