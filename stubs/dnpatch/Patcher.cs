// A small replacement for the dnpatch library, which no package registry serves: only the members
// that the health patcher calls, written on dnlib.
using System.IO;
using System.Linq;
using dnlib.DotNet;
using dnlib.DotNet.Emit;
using dnlib.DotNet.Writer;

namespace dnpatch
{
    public class Target
    {
        // An empty namespace is the global one.
        public string Namespace { get; set; }
        public string Class { get; set; }
        public string Method { get; set; }
        public int[] Indices { get; set; }
        public Instruction[] Instructions { get; set; }
    }

    public class Patcher
    {
        private readonly string file;
        private readonly bool keepOldMaxStack;
        private readonly ModuleDefMD module;

        public Patcher(string file, bool keepOldMaxStack)
        {
            this.file = file;
            this.keepOldMaxStack = keepOldMaxStack;
            // Loaded from the bytes, so that Save can write over the same file.
            module = ModuleDefMD.Load(File.ReadAllBytes(file));
        }

        // The body's own Instruction objects, in order.
        public Instruction[] GetInstructions(Target target)
        {
            return FindMethod(target).Body.Instructions.ToArray();
        }

        public void Patch(Target target)
        {
            var instructions = FindMethod(target).Body.Instructions;
            for (int k = 0; k < target.Indices.Length; k++)
            {
                instructions[target.Indices[k]] = target.Instructions[k];
            }
        }

        public void Save(bool backup)
        {
            if (backup)
            {
                File.Copy(file, file + ".bak", true);
            }

            var options = new ModuleWriterOptions(module);
            if (keepOldMaxStack)
            {
                options.MetadataOptions.Flags |= MetadataFlags.KeepOldMaxStack;
            }

            module.Write(file, options);
        }

        private MethodDef FindMethod(Target target)
        {
            string fullName = string.IsNullOrEmpty(target.Namespace) ? target.Class : target.Namespace + "." + target.Class;
            return module.Find(fullName, false).FindMethod(target.Method);
        }
    }
}
