using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;

namespace Ikev2VPN.Tests
{
    internal static class WpfTypes
    {
        private static bool registered;

        /// <summary>
        /// IAiChatHost names WPF's Window, and the program's pages (IntroView, MainView) are WPF
        /// pages, so loading a class that implements the one or calling a static method of the
        /// others needs those types. WPF is not on this machine: these empty types, made at run
        /// time, let the type loader go on. Nothing of WPF is called.
        /// </summary>
        public static void Register()
        {
            if (registered) return;
            registered = true;
            AssemblyLoadContext.Default.Resolving += (ctx, name) =>
            {
                if (name.Name != "PresentationFramework" && name.Name != "System.Xaml") return null;
                var ab = new PersistedAssemblyBuilder(new AssemblyName(name.Name), typeof(object).Assembly);
                ModuleBuilder mb = ab.DefineDynamicModule(name.Name);
                if (name.Name == "PresentationFramework")
                {
                    mb.DefineType("System.Windows.Window", TypeAttributes.Public, typeof(object)).CreateType();
                    mb.DefineType("System.Windows.Controls.Page", TypeAttributes.Public, typeof(object)).CreateType();
                }
                else
                {
                    TypeBuilder connector = mb.DefineType("System.Windows.Markup.IComponentConnector", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract);
                    var abstractMethod = MethodAttributes.Public | MethodAttributes.Abstract | MethodAttributes.Virtual | MethodAttributes.NewSlot | MethodAttributes.HideBySig;
                    connector.DefineMethod("Connect", abstractMethod, typeof(void), new[] { typeof(int), typeof(object) });
                    connector.DefineMethod("InitializeComponent", abstractMethod, typeof(void), Type.EmptyTypes);
                    connector.CreateType();
                }
                var image = new MemoryStream();
                ab.Save(image);
                image.Position = 0;
                return ctx.LoadFromStream(image);
            };
        }
    }
}
