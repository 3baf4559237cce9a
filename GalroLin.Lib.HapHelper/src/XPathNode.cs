using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GalroLin.Lib.HapHelper
{
    /// <summary>
    /// A node of a parsed query. A node evaluated from a context node gives the nodes it selects;
    /// as a predicate it tells whether a candidate at a given position is kept.
    /// </summary>
    public abstract class XPathNode {
		public static readonly HtmlAbstractor[] EmptyAbstractorArray = new HtmlAbstractor[0];

		public virtual void Dump(int indent) {
			DumpString(indent, "{0}", GetType().Name);
		}

		protected static void DumpString(int indent, string format, params object[] args) {
			Debug.WriteLine(new string('\t', indent) + string.Format(format, args));
		}

		internal IEnumerable<HtmlAbstractor> GetRelevant(HtmlAbstractor context) { return InnerGetRelevant(context); }

		protected virtual IEnumerable<HtmlAbstractor> InnerGetRelevant(HtmlAbstractor context) { return EmptyAbstractorArray; }

		// The string values compared by "=": those of the selected nodes.
		internal virtual IEnumerable<string> GetValues(HtmlAbstractor context) { return GetRelevant(context).Select(a => a.Value); }

		// As a predicate a node set keeps the candidate when it is not empty.
		internal virtual bool Test(HtmlAbstractor context, int position) { return GetRelevant(context).Any(); }
	}

    /// <summary>Two steps joined by "/": the right one from each node the left one selects.</summary>
    public class PathNode : XPathNode {
		public XPathNode Left { get; set; }
		public XPathNode Right { get; set; }

		protected override IEnumerable<HtmlAbstractor> InnerGetRelevant(HtmlAbstractor context) {
			return Left.GetRelevant(context).SelectMany(n => Right.GetRelevant(n)).Distinct();
		}
	}

    /// <summary>A filter "[...]": keeps the nodes of Source, counted per context node, that Condition passes.</summary>
    public class PredicateNode : XPathNode {
		public XPathNode Source { get; set; }
		public XPathNode Condition { get; set; }

		protected override IEnumerable<HtmlAbstractor> InnerGetRelevant(HtmlAbstractor context) {
			return Source.GetRelevant(context).Where((n, i) => Condition.Test(n, i + 1));
		}
	}

    /// <summary>A string literal.</summary>
    public class StringNode : XPathNode {
		public string Value { get; set; }

		internal override IEnumerable<string> GetValues(HtmlAbstractor context) { return new[] { Value }; }
		internal override bool Test(HtmlAbstractor context, int position) { return Value.Length > 0; }
	}

    /// <summary>A number; as a predicate it keeps the candidate at that position.</summary>
    public class NumberNode : XPathNode {
		public double Value { get; set; }

		internal override bool Test(HtmlAbstractor context, int position) { return position == Value; }
	}

    /// <summary>"=": true when some value of Left equals some value of Right.</summary>
    public class EqualsNode : XPathNode {
		public XPathNode Left { get; set; }
		public XPathNode Right { get; set; }

		internal override bool Test(HtmlAbstractor context, int position) {
			var right = Right.GetValues(context).ToList();
			return Left.GetValues(context).Any(right.Contains);
		}
	}

}
