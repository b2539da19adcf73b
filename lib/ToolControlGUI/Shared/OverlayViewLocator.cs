using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Finds the view of an overlay by name: the view of <c>SomethingVM</c> is the class
    /// <c>SomethingView</c> (in any namespace of the program, its own first); an overlay without one of its own is
    /// shown with the view of its nearest base class that has one.
    /// </summary>
    public static class OverlayViewLocator
    {
        private static readonly ConcurrentDictionary<Type, Type> mViewTypes = new ConcurrentDictionary<Type, Type>();

        //---------------------------------------------------------------------------------------------
        /// <summary>The view type of the view model type, or null when none is found.</summary>
        public static Type FindViewType(Type viewModelType)
        {
            return viewModelType == null ? null : mViewTypes.GetOrAdd(viewModelType, LookUp);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The name the view of a view model type has.</summary>
        public static string GetViewName(Type viewModelType)
        {
            string name = viewModelType.Name;
            int genericMark = name.IndexOf('`');
            if (genericMark >= 0)
            {
                name = name.Substring(0, genericMark);
            }
            if (name.EndsWith("VM", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - 2);
            }
            return name + "View";
        }

        //---------------------------------------------------------------------------------------------
        private static Type LookUp(Type viewModelType)
        {
            Type[] types = GetLoadableTypes(viewModelType.Assembly);
            for (Type type = viewModelType; type != null && type != typeof(object); type = type.BaseType)
            {
                string viewName = GetViewName(type);
                // Of several views with the name, the one in the view model's namespace (or its Views) comes first.
                Type view = types.Where(t => t.Name == viewName && !t.IsAbstract)
                    .OrderBy(t => t.Namespace != type.Namespace && t.Namespace != type.Namespace + ".Views").FirstOrDefault()
                    ?? GetLoadableTypes(type.Assembly).FirstOrDefault(t => t.Name == viewName && !t.IsAbstract);
                if (view != null)
                {
                    return view;
                }
            }
            return null;
        }

        //---------------------------------------------------------------------------------------------
        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
