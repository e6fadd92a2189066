using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Windows.Forms;
using LanlaLia;

namespace Jalmetec.Tests.Installer
{
    // Runs in a child process, not in the test host: LanlaLia's own Main with the installer's
    // arguments on the main thread, and one scenario below on another thread that waits for the
    // installer's forms, fills their controls and clicks their buttons as a user would, writing
    // what it sees as "driver: ..." lines. An installer error kills that child (DebugHandler), never
    // the test host. WriteHost writes the small exe that starts it.
    public static class FormsDriver
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

        // args: scenario name, then the installer's arguments.
        public static int Main(string[] args)
        {
            var scenario = typeof(FormsDriver).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            new Thread(() =>
            {
                try
                {
                    scenario.Invoke(null, null);
                }
                catch (Exception e)
                {
                    Console.WriteLine("driver: failed: " + (e.InnerException ?? e));
                    Environment.Exit(99);
                }
            }) { IsBackground = true }.Start();

            return (int)typeof(LanlaLia.Installer).Assembly.EntryPoint.Invoke(null, new object[] { args.Skip(1).ToArray() });
        }

        // The technician wizard: customer details and German on page 1, only bsod and defrag on
        // page 2, monitoring on page 3, then Install.
        public static void Wizard()
        {
            On(WaitFor(f => f is frmJalmetecConfig), form =>
            {
                var languages = (ComboBox)Find(form, "cmbLanguage");
                Console.WriteLine("driver: languages " + string.Join(",", languages.Items.Cast<string>()));
                Find(form, "txtCustomerName").Text = "Front Desk";
                Find(form, "txtCompanyName").Text = "Acme Ltd";
                Find(form, "txtCustomerPhone").Text = "555 0101";
                Find(form, "txtCustomerEmail").Text = "desk@acme.example";
                languages.SelectedItem = "de";
                Click(form, "btnNext");
            });

            On(WaitFor(f => f is frmTriggerConfig), form =>
            {
                var triggers = (CheckedListBox)Find(form, "clbTriggers");
                Console.WriteLine("driver: triggers " + string.Join(",", triggers.Items.Cast<string>()));
                for (var i = 0; i < triggers.Items.Count; i++)
                {
                    triggers.SetItemChecked(i, (string)triggers.Items[i] == "bsod" || (string)triggers.Items[i] == "defrag");
                }

                Click(form, "btnNext");
            });

            On(WaitFor(f => f is frmServices), form =>
            {
                ((CheckBox)Find(form, "chkMonitoring")).Checked = true;
                Click(form, "btnInstall");
            });
        }

        // The customer installer with --net462: reads the shop it shows, Install, then Later on the
        // restart prompt.
        public static void Customer()
        {
            On(WaitFor(f => f is frmCustomerInstaller), form =>
            {
                Console.WriteLine("driver: shop " + Find(form, "lblShopName").Text + " | " + Find(form, "lblShopPhone").Text);
                Click(form, "btnInstall");
            });
            On(WaitFor(f => f is frmRebootRequired), form =>
            {
                Console.WriteLine("driver: restart prompt " + Find(form, "lblMessage").Text);
                Click(form, "btnLater");
            });
        }

        static Form WaitFor(Func<Form, bool> match)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while (DateTime.UtcNow < deadline)
            {
                Form[] forms;
                try
                {
                    forms = Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                    // The UI thread changed the list meanwhile.
                    continue;
                }

                var form = forms.FirstOrDefault(f => f.Visible && f.IsHandleCreated && match(f));
                if (form != null)
                {
                    return form;
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException("no such form opened");
        }

        // Acts on the form's own thread; a click may run the whole install, so this doesn't wait.
        static void On(Form form, Action<Form> action)
        {
            form.BeginInvoke(action, form);
        }

        static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

        static void Click(Form form, string name) => ((Button)Find(form, name)).PerformClick();

        // Writes <folder>/FormsDriverHost.exe, whose Main calls FormsDriver.Main, with LanlaLia's
        // config (its binding redirects) beside it. Started with MONO_PATH at the test output folder.
        public static string WriteHost(string folder)
        {
            const string name = "FormsDriverHost";
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, folder);
            var type = assembly.DefineDynamicModule(name, name + ".exe").DefineType("Host", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(int), new[] { typeof(string[]) });
            main.SetCustomAttribute(new CustomAttributeBuilder(typeof(STAThreadAttribute).GetConstructor(Type.EmptyTypes), new object[0]));
            var il = main.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(FormsDriver).GetMethod(nameof(Main)));
            il.Emit(OpCodes.Ret);
            type.CreateType();
            assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            assembly.Save(name + ".exe");

            var exe = Path.Combine(folder, name + ".exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanlaLia.exe.config"), exe + ".config", true);
            return exe;
        }
    }
}
