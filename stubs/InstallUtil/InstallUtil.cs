// Stand-in for the setup program that runs the site's installer class with its custom action
// parameters, as InstallUtil does:
//   mono InstallUtil.exe /targetdir=DIR/ /virdir=NAME ... ClassLibrary1.dll    Install, then Commit
//   mono InstallUtil.exe /u ClassLibrary1.dll                                 Uninstall
// Under Mono, AssemblyInstaller and Installer run no installer of the assembly and InstallContext
// keeps the "/" in each key, so this finds the [RunInstaller(true)] classes itself and fills the
// context's parameters. The saved state is kept beside the assembly as NAME.InstallState.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace InstallUtil
{
    public class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                string path = Path.GetFullPath(args[args.Length - 1]);
                string statePath = Path.ChangeExtension(path, ".InstallState");
                InstallContext context = new InstallContext();
                foreach (string arg in args)
                {
                    int eq = arg.IndexOf('=');
                    if (arg.StartsWith("/") && eq > 0)
                        context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
                }
                ArrayList installers = new ArrayList();
                foreach (Type t in Assembly.LoadFrom(path).GetTypes())
                {
                    RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute));
                    if (run != null && run.RunInstaller && typeof(Installer).IsAssignableFrom(t))
                    {
                        Installer installer = (Installer)Activator.CreateInstance(t);
                        installer.Context = context;
                        installers.Add(installer);
                    }
                }
                BinaryFormatter formatter = new BinaryFormatter();
                if (Array.IndexOf(args, "/u") >= 0)
                {
                    ArrayList states = null;
                    if (File.Exists(statePath))
                        using (FileStream f = File.OpenRead(statePath))
                            states = (ArrayList)formatter.Deserialize(f);
                    for (int i = 0; i < installers.Count; i++)
                        ((Installer)installers[i]).Uninstall(states == null ? null : (IDictionary)states[i]);
                    File.Delete(statePath);
                }
                else
                {
                    ArrayList states = new ArrayList();
                    foreach (Installer installer in installers)
                    {
                        states.Add(new Hashtable());
                        installer.Install((IDictionary)states[states.Count - 1]);
                    }
                    for (int i = 0; i < installers.Count; i++)
                        ((Installer)installers[i]).Commit((IDictionary)states[i]);
                    using (FileStream f = File.Create(statePath))
                        formatter.Serialize(f, states);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
