using System;
using System.Text;
using jallaTia.Web.HtmlFixer;

namespace jallaTia.Web.HtmlFixer.Example
{
	/// <summary>
	/// Strips the HTML file named on the command line with the default options and prints the
	/// result.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: jallaTia.Web.HtmlFixer.Example <file.html>");
				return 2;
			}
			HtmlStripper stripper = new HtmlStripper();
			stripper.Load(args[0], Encoding.UTF8);
			Console.WriteLine(stripper.Strip());
			return 0;
		}
	}
}
