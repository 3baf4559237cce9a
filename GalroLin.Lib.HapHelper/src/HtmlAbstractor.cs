using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalroLin.Lib.HapHelper
{
    /// <summary>
    /// A node of an HtmlAgilityPack tree as a query sees it: the document, an element or an attribute.
    /// Text and comment nodes are left out of every axis. Reverse axes list the nearest node first.
    /// </summary>
    public class HtmlAbstractor {
		readonly HtmlNode node;
		readonly HtmlAttribute attribute;

		public HtmlAbstractor(HtmlNode node) { this.node = node; }
		HtmlAbstractor(HtmlAttribute attribute) { this.attribute = attribute; }

		public string Name { get { return attribute != null ? attribute.Name : node.Name; } }
		// The string value: an element's inner text, or the attribute's value.
		public string Value { get { return attribute != null ? attribute.Value : node.InnerText; } }

		public IEnumerable<HtmlAbstractor> GetSelf() { return new[] { this }; }
		public IEnumerable<HtmlAbstractor> GetRoot() { return GetAncestorsOrSelf().Reverse().Take(1); }
		public IEnumerable<HtmlAbstractor> GetParent() { return GetAncestors().Take(1); }
		public IEnumerable<HtmlAbstractor> GetAncestors() {
			return Wrap(Chain(attribute != null ? attribute.OwnerNode : node.ParentNode, n => n.ParentNode));
		}
		public IEnumerable<HtmlAbstractor> GetAncestorsOrSelf() { return GetSelf().Concat(GetAncestors()); }
		public IEnumerable<HtmlAbstractor> GetAttributes() {
			if (node == null) { return XPathNode.EmptyAbstractorArray; }
			return node.Attributes.Select(a => new HtmlAbstractor(a));
		}
		public IEnumerable<HtmlAbstractor> GetChildren() { return Wrap(node == null ? null : node.ChildNodes); }
		public IEnumerable<HtmlAbstractor> GetDescendants() { return Wrap(node == null ? null : node.Descendants()); }
		public IEnumerable<HtmlAbstractor> GetDescendantsOrSelf() { return GetSelf().Concat(GetDescendants()); }
		public IEnumerable<HtmlAbstractor> GetNextSibling() { return Wrap(node == null ? null : Chain(node.NextSibling, n => n.NextSibling)); }
		public IEnumerable<HtmlAbstractor> GetPreviousSibling() { return Wrap(node == null ? null : Chain(node.PreviousSibling, n => n.PreviousSibling)); }
		// Following: the following siblings of self and of each ancestor, each with its descendants.
		public IEnumerable<HtmlAbstractor> GetNext() {
			return GetAncestorsOrSelf().SelectMany(a => a.GetNextSibling()).SelectMany(s => s.GetDescendantsOrSelf());
		}

		public override bool Equals(object obj) {
			var other = obj as HtmlAbstractor;
			return other != null && other.node == node && other.attribute == attribute;
		}
		public override int GetHashCode() { return attribute != null ? attribute.GetHashCode() : node.GetHashCode(); }

		static IEnumerable<HtmlNode> Chain(HtmlNode start, Func<HtmlNode, HtmlNode> next) {
			for (var n = start; n != null; n = next(n)) { yield return n; }
		}

		static IEnumerable<HtmlAbstractor> Wrap(IEnumerable<HtmlNode> nodes) {
			if (nodes == null) { return XPathNode.EmptyAbstractorArray; }
			return nodes.Where(n => n.NodeType == HtmlNodeType.Element || n.NodeType == HtmlNodeType.Document)
				.Select(n => new HtmlAbstractor(n));
		}
	}

}
