using CodePlex.XPathParser;
using System.Collections.Generic;
using System.Linq;

namespace GalroLin.Lib.HapHelper
{
    /// <summary>The query entry and the name filter of a location step.</summary>
    public static class XPathExtensions {
		/// <summary>The nodes xpath selects from context, in document order; none gives an empty sequence.</summary>
		public static IEnumerable<HtmlAbstractor> SelectNodes(this HtmlAbstractor context, string xpath) {
			var found = new XPathParser<XPathNode>().Parse(xpath, new XPathBuilder()).GetRelevant(context);
			var order = context.GetRoot().SelectMany(r => r.GetDescendantsOrSelf()).SelectMany(n => n.GetSelf().Concat(n.GetAttributes()))
				.Select((n, i) => new { n, i }).ToDictionary(x => x.n, x => x.i);
			return found.OrderBy(n => order[n]).ToArray();
		}

		// A null name (as "*" and node() give) keeps every node.
		public static IEnumerable<HtmlAbstractor> GetNamed(this IEnumerable<HtmlAbstractor> source, string name) {
			if (name == null) { return source; }
			return source.Where(a => a.Name == name);
		}
	}

}
