using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using HarmonyLib;

namespace QuateRo.Tests
{
	/// <summary>
	/// Mono's WindowsBase leaves parts of the dispatcher unfinished: DispatcherObject.VerifyAccess
	/// always throws, and every synchronous Dispatcher.Invoke and the BeginInvoke overloads that
	/// take the delegate first throw NotImplementedException. When the tests run under Mono, these
	/// are redone here on top of the parts Mono does implement (CheckAccess and
	/// BeginInvoke(priority, delegate)), so the product's dispatcher code runs as it does on .NET.
	/// Mono's DispatcherObject also finds its dispatcher only if its thread already has one, where
	/// .NET's makes it. And the test host has no entry assembly there, so the test assembly stands
	/// for the program. Test classes that use the product's dispatcher objects or the program's
	/// files call <see cref="Ensure"/> first.
	/// </summary>
	internal static class MonoDispatcherFix
	{
		/// <summary>
		/// Gives the calling thread its dispatcher; the static constructor has patched, once,
		/// before any caller goes on.
		/// </summary>
		internal static void Ensure()
		{
			Dispatcher.CurrentDispatcher.GetHashCode();
		}

		static MonoDispatcherFix()
		{
			if (Type.GetType("Mono.Runtime") == null)
				return;
			var harmony = new Harmony("QuateRo.Tests.MonoDispatcherFix");
			harmony.Patch(AccessTools.Method(typeof(DispatcherObject), "VerifyAccess"),
				prefix: new HarmonyMethod(typeof(MonoDispatcherFix), "VerifyAccess"));
			if (Assembly.GetEntryAssembly() == null)
				harmony.Patch(AccessTools.Method(typeof(Assembly), "GetEntryAssembly"),
					transpiler: new HarmonyMethod(typeof(MonoDispatcherFix), "GetEntryAssembly"));
			harmony.Patch(AccessTools.Method(typeof(DependencyObject), "SetValue", new[] { typeof(DependencyProperty), typeof(object) }),
				transpiler: new HarmonyMethod(typeof(MonoDispatcherFix), "SetValue"));
			foreach (var method in typeof(Dispatcher).GetMethods(BindingFlags.Public | BindingFlags.Instance))
			{
				var parameters = method.GetParameters();
				if (method.Name == "Invoke" || (method.Name == "BeginInvoke" && parameters[0].ParameterType == typeof(Delegate)))
harmony.Patch(method, prefix: new HarmonyMethod(typeof(MonoDispatcherFix), "Invoke"));
			}
		}

		private static IEnumerable<CodeInstruction> GetEntryAssembly(IEnumerable<CodeInstruction> instructions)
		{
			yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MonoDispatcherFix), "TestAssembly"));
			yield return new CodeInstruction(OpCodes.Ret);
		}

		/// <summary>
		/// Mono's DependencyObject.SetValue refuses null for every property; .NET takes it for
		/// reference types.
		/// </summary>
		private static IEnumerable<CodeInstruction> SetValue(IEnumerable<CodeInstruction> instructions)
		{
			foreach (var instruction in instructions)
			{
				var method = instruction.operand as MethodInfo;
				if (method != null && method.Name == "IsValidType")
					yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(MonoDispatcherFix), "IsValidValue"));
				else
					yield return instruction;
			}
		}

		private static bool IsValidValue(DependencyProperty property, object value)
		{
			return value == null ? !property.PropertyType.IsValueType : property.PropertyType.IsInstanceOfType(value);
		}

		private static Assembly TestAssembly()
		{
			return typeof(MonoDispatcherFix).Assembly;
		}

		private static bool VerifyAccess(DispatcherObject __instance)
		{
			if (!__instance.CheckAccess())
				throw new InvalidOperationException("The calling thread cannot access this object because a different thread owns it.");
			return false;
		}

		private static bool Invoke(Dispatcher __instance, MethodBase __originalMethod, object[] __args, ref object __result)
		{
			var parameters = __originalMethod.GetParameters();
			var method = (Delegate)__args.First(a => a is Delegate);
			var priority = DispatcherPriority.Normal;
			object[] args = null;
			for (int i = 0; i < parameters.Length; i++)
			{
				if (parameters[i].ParameterType == typeof(DispatcherPriority))
					priority = (DispatcherPriority)__args[i];
				else if (parameters[i].Name == "arg")
					args = new[] { __args[i] };
				else if (parameters[i].Name == "args" && __args[i] != null)
					args = (args ?? new object[0]).Concat((object[])__args[i]).ToArray();
			}

			if (__originalMethod.Name == "BeginInvoke")
			{
				__result = __instance.BeginInvoke(priority, (Action)(() => Call(method, args)));
				return false;
			}
			if (__instance.CheckAccess())
			{
				__result = Call(method, args);
				return false;
			}

			object result = null;
			Exception error = null;
			using (var done = new ManualResetEvent(false))
			{
				__instance.BeginInvoke(priority, (Action)(() =>
				{
					try { result = Call(method, args); }
					catch (Exception ex) { error = ex; }
					finally { done.Set(); }
				}));
				done.WaitOne();
			}
			if (error != null)
				throw error;
			__result = result;
			return false;
		}

		private static object Call(Delegate method, object[] args)
		{
			try { return method.DynamicInvoke(args); }
			catch (TargetInvocationException ex) { throw ex.InnerException; }
		}
	}
}
