using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataClientUpdate.Tests
{
    /// <summary>
    /// A temporary folder that stands in for a practice PC's disk: the program's Windows paths
    /// are files and folders of those literal names in it, and it is the current directory.
    /// </summary>
    class PracticePc : IDisposable
    {
        public const string A3Ini = @"C:\Program Files\Selvoto\A3\Practice1\A3DataClient.INI";
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "a3pc-" + Guid.NewGuid().ToString("N"));
        public A3DataClientUpdate.A3DataClientUpdate Form;

        public PracticePc()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
        }

        public string this[string name]
        {
            get { return File.ReadAllText(Path.Combine(Dir, name)); }
            set { File.WriteAllText(Path.Combine(Dir, name), value); }
        }

        public A3DataClientUpdate.A3DataClientUpdate NewForm()
        {
            return Form = new A3DataClientUpdate.A3DataClientUpdate();
        }

        public object Call(string step, params object[] args)
        {
            return Form.GetType().GetMethod(step, Private).Invoke(Form, args);
        }

        public T Get<T>(string field)
        {
            return (T)Form.GetType().GetField(field, Private).GetValue(Form);
        }

        public void Set(string field, object value)
        {
            Form.GetType().GetField(field, Private).SetValue(Form, value);
        }

        /// <summary>What the form's window shows.</summary>
        public string Shown
        {
            get { return Get<TextBox>("textBoxDetails").Text; }
        }

        /// <summary>Starts a process of the given name: a copy of sleep, as NOTES.md says.</summary>
        public Process StandIn(string processName)
        {
            string file = Path.Combine(Dir, processName);
            File.Copy("/bin/sleep", file);
            return Process.Start(file, "600");
        }

        public void Dispose()
        {
            if (Form != null) Form.Dispose();
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(Dir, true);
        }
    }
}
