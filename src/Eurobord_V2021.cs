/*
 * Builds or reuses a proxy assembly at type initialization and forwards four public calls to it
 * through reflection. The static constructor decides whether the proxy DLL must be compiled from a
 * text template, compiles it with the C# CodeDom provider if so, and then loads it.
 * InitializeMethods fills the shared static fields with one proxy instance and its method handles.
 * Every instance method only invokes one of those handles, so all instances share the same proxy
 * object.
 */
using System;
using System.IO;
using System.Reflection;

namespace Subassembly
{
    class Eurobord_V2021
    {
        /// <summary>
        /// Set only in InitializeMethods; if type initialization fails, the class cannot be used at
        /// all.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static Eurobord_V2021()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // The proxy DLL is looked for beside this assembly, but the template is read from the
            // host executable's folder, which may be a different directory.
            string executingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dllFile = Path.Combine(executingDirectory, "d8b00dd4b6a540bd92d0195e10b985d5_Proxy.dll");

            string applicationDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templateFile = Path.Combine(applicationDirectory, "ProxyDllTemplate.tpl");

            bool needToCompileProxy = false;
            // Three outcomes: no DLL means compile; DLL plus template means compile only if the
            // DLL is older, e.g. a DLL written before the template was last edited; DLL without
            // template means load it as it is.
            if (!File.Exists(dllFile))
                needToCompileProxy = true;
            else if (File.Exists(templateFile))
            {//check if we need to auto-re-compile dll
                DateTime dllTimestamp = File.GetLastWriteTime(dllFile);
                DateTime templateTimestamp = File.GetLastWriteTime(templateFile);
                // Equal timestamps keep the existing DLL.
                if (dllTimestamp < templateTimestamp)
                    needToCompileProxy = true;
            }
            else
            {//we don't need to re-compile the proxy-dll, but continue using current proxy-dll
                InitializeMethods(dllFile);
                return;
            }
            
            if (needToCompileProxy)
            {
                // If neither the DLL nor the template exists, this read throws, so the type
                // initializer fails.
                string sourceCodes = File.ReadAllText(templateFile);
                //assign runtime values on source codes
                sourceCodes = sourceCodes.Replace("%SubassemblyClassName_Proxy%", "Eurobord_V2021");
                sourceCodes = sourceCodes.Replace("%XamlFileName_Proxy%", "d8b00dd4b6a540bd92d0195e10b985d5");
                sourceCodes = sourceCodes.Replace("%Version_Proxy%", "13.0.1361.0");
                //prepare referenced assemblies
                string[] assembliesReferenced = new string[] { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };
                //create proxy dll file.
                if (File.Exists(dllFile))
                    File.Delete(dllFile);
                CompileCodes(sourceCodes, assembliesReferenced, dllFile);
            }

            InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any load or lookup failure is thrown on with its cause, so the static constructor fails
            // rather than leaving the fields null.
            try
            {
                Assembly asm = Assembly.LoadFrom(dllFile);
                // Passing true makes a missing type throw, which the catch below wraps with the
                // DLL path.
                Type proxyType = asm.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Eurobord_V2021", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                // Created last, so the proxy instance exists only when all method lookups have
                // run.
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception e)
            {
                throw new System.ApplicationException("Failed to load proxy dll " + dllFile + "!", e);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {//compile source codes into a dll file
            // The third argument asks for debug information; GenerateExecutable false produces a
            // library at outputDLLPath.
            System.CodeDom.Compiler.CompilerParameters compileParameter = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            compileParameter.GenerateExecutable = false;
            using (Microsoft.CSharp.CSharpCodeProvider cscp = new Microsoft.CSharp.CSharpCodeProvider()) {
                System.CodeDom.Compiler.CompilerResults cr = cscp.CompileAssemblyFromSource(compileParameter, new string[] { sourceCodes });
                if (cr.Errors.HasErrors)
                {//output errors
                    string errors = "";
                    // All compiler messages are joined into one exception message, one per line.
                    foreach (System.CodeDom.Compiler.CompilerError error in cr.Errors)
                        errors += Environment.NewLine + error.ToString();
                    throw new System.ApplicationException("Failed to compile assembly from source!" + errors);
                }
            }
        }

        public void Draw()
        {
            // Null arguments mean the target method must take no parameters; any return value is
            // discarded.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }

    }
}//namespace
