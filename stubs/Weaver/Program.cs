// Stand-in for Unity's Netcode build step: puts before the body of every [ServerRpc] and [ClientRpc]
// method a prologue that hands the call to NetworkBehaviour.__RpcPrologue and returns unless the
// body runs here. An assembly woven before is left as it is.
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

static class Program
{
    static int Main(string[] args)
    {
        bool changed = false;
        using (var assembly = AssemblyDefinition.ReadAssembly(args[0], new ReaderParameters { ReadWrite = true, ReadSymbols = true }))
        {
            var module = assembly.MainModule;
            var prologue = module.GetType("Unity.Netcode.NetworkBehaviour").Methods.Single(m => m.Name == "__RpcPrologue");
            foreach (var method in module.Types.SelectMany(t => t.Methods).Where(m => m.HasBody && m.CustomAttributes.Any(a => a.AttributeType.Name is "ServerRpcAttribute" or "ClientRpcAttribute")))
            {
                var body = method.Body;
                if (body.Instructions.Any(i => i.Operand == prologue)) continue;
                body.SimplifyMacros();
                var il = body.GetILProcessor();
                var first = body.Instructions[0];
                void Emit(Instruction instruction) { il.InsertBefore(first, instruction); }
                Emit(il.Create(OpCodes.Ldarg_0));
                Emit(il.Create(OpCodes.Ldstr, method.Name));
                Emit(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
                Emit(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
                // Arguments are boxed into an object array for __RpcPrologue, whereas Netcode's
                // own code generation writes each argument into a message buffer.
                foreach (var parameter in method.Parameters)
                {
                    Emit(il.Create(OpCodes.Dup));
                    Emit(il.Create(OpCodes.Ldc_I4, parameter.Index));
                    Emit(il.Create(OpCodes.Ldarg, parameter));
                    if (parameter.ParameterType.IsValueType) Emit(il.Create(OpCodes.Box, parameter.ParameterType));
                    Emit(il.Create(OpCodes.Stelem_Ref));
                }
                Emit(il.Create(OpCodes.Call, prologue));
                Emit(il.Create(OpCodes.Brtrue, first));
                Emit(il.Create(OpCodes.Ret));
                body.OptimizeMacros();
                changed = true;
            }
            if (changed) assembly.Write(new WriterParameters { WriteSymbols = true });
        }
        Console.WriteLine(changed ? $"Weaver: RPCs woven in {args[0]}" : $"Weaver: nothing to weave in {args[0]}");
        return 0;
    }
}
