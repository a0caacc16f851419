/*
 * A XAML markup extension that builds a PropertyPath from a path string and a parameter list. The
 * parameters are given either as element content or through the one-parameter constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

namespace Welverio.CB.XBRL_Converter.Infrastructure
{
   [ContentProperty("Parameters")]
   public class PathConstructor : MarkupExtension
   {
      public string Path { get; set; }
      public IList Parameters { get; set; }

      public PathConstructor()
      {
         this.Parameters = new List<object>();
      }

      public PathConstructor(string path, object p0)
      {
         this.Path = path;
         this.Parameters = new object[] { p0 };
      }

      public override object ProvideValue(IServiceProvider serviceProvider)
      {
         // Parameters fill the indexed placeholders in Path in order; for example, "(0).Name" uses
         // the first parameter.
         return new PropertyPath(this.Path, Parameters.Cast<object>().ToArray());
      }
   }
}
