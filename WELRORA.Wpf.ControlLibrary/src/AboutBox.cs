using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace WELRORA.Wpf.ControlLibrary
{
    /// <summary>
    /// Window showing the product, version, copyright, company and description of an assembly.
    /// </summary>
    public class AboutBox : Window
    {
        public AboutBox(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            string product = GetAttribute<AssemblyProductAttribute>(assembly)?.Product ?? name.Name;

            Title = "About " + product;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            AddLine(panel, product, FontWeights.Bold);
            AddLine(panel, "Version " + name.Version, FontWeights.Normal);
            AddLine(panel, GetAttribute<AssemblyCopyrightAttribute>(assembly)?.Copyright, FontWeights.Normal);
            AddLine(panel, GetAttribute<AssemblyCompanyAttribute>(assembly)?.Company, FontWeights.Normal);
            AddLine(panel, GetAttribute<AssemblyDescriptionAttribute>(assembly)?.Description, FontWeights.Normal);

            Button ok = new Button { Content = "OK", MinWidth = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
            ok.Click += (s, e) => Close();
            panel.Children.Add(ok);

            Content = panel;
        }

        /// <summary>
        /// Returns null when the assembly carries no attribute of type T. The null-conditional
        /// calls in the constructor turn that into a null text, which AddLine then skips.
        /// </summary>
        static T GetAttribute<T>(Assembly assembly) where T : Attribute
        {
            return (T)Attribute.GetCustomAttribute(assembly, typeof(T));
        }

        static void AddLine(Panel panel, string text, FontWeight weight)
        {
            if (!string.IsNullOrEmpty(text))
            {
                panel.Children.Add(new TextBlock { Text = text, FontWeight = weight, Margin = new Thickness(0, 2, 0, 2) });
            }
        }
    }
}
