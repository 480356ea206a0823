// Stand-in for Grasshopper, the Rhino host that loads the TAD_GIF plug-in, which no registry serves.
// It holds only what the plug-in calls and what the example needs to play the host's part:
// finding the plug-in's assembly info and components, and solving a component with wired inputs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;

namespace Grasshopper
{
    public static class Instances
    {
        public static Kernel.GH_ComponentServer ComponentServer { get; } = new Kernel.GH_ComponentServer();
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list }

    /// <summary>
    /// Only Error exists in this stub, unlike Grasshopper, whose GH_RuntimeMessageLevel also has
    /// Remark and Warning levels.
    /// </summary>
    public enum GH_RuntimeMessageLevel { Error }

    public enum GH_Exposure { primary, secondary }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";

        // The file of the assembly this info came from.
        public string Location { get; internal set; }
    }

    public class GH_ComponentServer
    {
        public GH_AssemblyInfo FindAssembly(Guid id)
        {
            foreach (Type type in LoadedTypes(typeof(GH_AssemblyInfo)))
            {
                var info = (GH_AssemblyInfo)Activator.CreateInstance(type);
                if (info.Id != id) continue;
                info.Location = type.Assembly.Location;
                return info;
            }
            return null;
        }

        // Creates the component of that name from the loaded plug-ins, or gives null.
        public GH_Component CreateComponent(string name)
        {
            foreach (Type type in LoadedTypes(typeof(GH_Component)))
            {
                var component = (GH_Component)Activator.CreateInstance(type);
                if (component.Name == name) return component;
            }
            return null;
        }

        private static IEnumerable<Type> LoadedTypes(Type baseType)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; } // Mono cannot load the WPF windows
                foreach (Type type in types)
                    if (type != null && !type.IsAbstract && baseType.IsAssignableFrom(type)) yield return type;
            }
        }
    }

    public class GH_Param
    {
        public string Name { get; internal set; }
        public GH_ParamAccess Access { get; internal set; }
        public object Default { get; internal set; }
        public bool Optional { get; set; }
    }

    public class GH_InputParamManager
    {
        private readonly List<GH_Param> inputs;

        internal GH_InputParamManager(List<GH_Param> inputs) { this.inputs = inputs; }

        public GH_Param this[int index] => inputs[index];

        /// <summary>
        /// The nickname and description are dropped and nothing is returned in this stub, unlike
        /// Grasshopper, which keeps both on the new parameter and returns its index.
        /// </summary>
        public void AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            => inputs.Add(new GH_Param { Name = name, Access = access });

        public void AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
            => inputs.Add(new GH_Param { Name = name, Access = access, Default = @default });

        public void AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access)
            => inputs.Add(new GH_Param { Name = name, Access = access });
    }

    public class GH_OutputParamManager
    {
        private readonly List<GH_Param> outputs;

        internal GH_OutputParamManager(List<GH_Param> outputs) { this.outputs = outputs; }

        public void AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
            => outputs.Add(new GH_Param { Name = name, Access = access });
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
    }

    public abstract class GH_Component
    {
        private readonly List<GH_Param> inputs = new List<GH_Param>();
        private readonly List<GH_Param> outputs = new List<GH_Param>();
        private readonly List<string> messages = new List<string>();

        /// <summary>
        /// Only the name is kept in this stub, unlike Grasshopper, whose component also keeps the
        /// nickname, description, category and subcategory as properties.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            RegisterInputParams(new GH_InputParamManager(inputs));
            RegisterOutputParams(new GH_OutputParamManager(outputs));
        }

        public string Name { get; }
        public IReadOnlyList<GH_Param> Inputs => inputs;
        public IReadOnlyList<GH_Param> Outputs => outputs;
        public IReadOnlyList<string> RuntimeMessages => messages;

        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public abstract Guid ComponentGuid { get; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>
        /// This stub keeps each message as one level-prefixed string in a single list, unlike
        /// Grasshopper, which keeps the messages apart by level.
        /// </summary>
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            messages.Add(level + ": " + text);
        }

        // One solution with an input's data at its index (null: not wired); gives what SetData published.
        // An exception out of SolveInstance becomes a runtime error, as in Grasshopper.
        public object[] Solve(object[] wired)
        {
            messages.Clear();
            var access = new DataAccess(this, wired);
            try { SolveInstance(access); }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
            return access.Published;
        }

        private class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component component;
            private readonly object[] wired;

            public DataAccess(GH_Component component, object[] wired)
            {
                this.component = component;
                this.wired = wired;
                Published = new object[component.outputs.Count];
            }

            public object[] Published { get; }

            public bool GetData<T>(int index, ref T destination)
            {
                object value = wired[index] ?? component.inputs[index].Default;
                if (value == null) return false;
                destination = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }

            public bool GetDataList<T>(int index, List<T> list)
            {
                if (!(wired[index] is IEnumerable<object> values)) return false;
                foreach (object value in values)
                    list.Add((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
                return true;
            }

            public bool SetData(int index, object data)
            {
                Published[index] = data;
                return true;
            }
        }
    }
}
