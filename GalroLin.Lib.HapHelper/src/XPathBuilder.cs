/*
 * Turns the callbacks XPathParser makes while it reads a query into a tree of XPathNode objects,
 * which SelectNodes then evaluates against an HtmlAbstractor; each call builds one node from the
 * nodes already built for its parts. Any other operator than "=", any other node test than
 * element, attribute or any node, and every variable or function throw NotSupportedException
 * during parsing, before anything is evaluated.
 */
using CodePlex.XPathParser;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.XPath;

namespace GalroLin.Lib.HapHelper
{
    /// <summary>
    /// Builds the node tree of a query for CodePlex.XPathParser. Steps on elements, attributes or any
    /// node, "/", predicates, "=", strings and numbers are built; the rest is not supported.
    /// </summary>
    public class XPathBuilder : IXPathBuilder<XPathNode> {
		public void StartBuild() { }
		public XPathNode EndBuild(XPathNode result) { return result; }
		public XPathNode String(string value) { return new StringNode { Value = value }; }
		/// <summary>
		/// The invariant culture reads "2.5" with its point under any current culture; a predicate
		/// [2] then keeps the second candidate.
		/// </summary>
		public XPathNode Number(string value) { return new NumberNode { Value = double.Parse(value, CultureInfo.InvariantCulture) }; }

		public XPathNode Operator(XPathOperator op, XPathNode left, XPathNode right) {
			if (op != XPathOperator.Eq) { throw new NotSupportedException("XPath operator " + op); }
			return new EqualsNode { Left = left, Right = right };
		}

		public XPathNode Axis(XPathAxis xpathAxis, XPathNodeType nodeType, string prefix, string name) {
			if (nodeType != XPathNodeType.All && nodeType != XPathNodeType.Element && nodeType != XPathNodeType.Attribute) {
				throw new NotSupportedException("XPath node test " + nodeType);
			}
			return new AxisNode { Axis = xpathAxis, NodeType = nodeType, Name = name };
		}

		public XPathNode JoinStep(XPathNode left, XPathNode right) { return new PathNode { Left = left, Right = right }; }
		/// <summary>
		/// reverseStep is ignored, so positions count in the order Source yields its nodes.
		/// </summary>
		public XPathNode Predicate(XPathNode node, XPathNode condition, bool reverseStep) { return new PredicateNode { Source = node, Condition = condition }; }
		public XPathNode Variable(string prefix, string name) { throw new NotSupportedException("XPath variable " + name); }
		public XPathNode Function(string prefix, string name, IList<XPathNode> args) { throw new NotSupportedException("XPath function " + name); }
	}

}
