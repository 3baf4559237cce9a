/*
 * Represents one axis step of a parsed XPath expression. It holds the axis, a node type and a
 * name, and prints them after the base node's dump output. Given a context node, it collects the
 * context's nodes along that axis and passes them to GetNamed with Name.
 */
using CodePlex.XPathParser;
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace GalroLin.Lib.HapHelper
{
    public class AxisNode : XPathNode {
		public XPathAxis Axis { get; set; }
		public XPathNodeType NodeType { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// Writes the base node's lines first, then each field one indent level deeper.
		/// </summary>
		public override void Dump(int indent) {
			base.Dump(indent);
			DumpString(indent + 1, "Axis: {0}", Axis);
			DumpString(indent + 1, "NodeType: {0}", NodeType);
			DumpString(indent + 1, "Name: {0}", Name);
		}

		/// <summary>
		/// For example, Axis Child with Name "a" takes the context's children and returns
		/// GetNamed("a") over them.
		/// </summary>
		protected override IEnumerable<HtmlAbstractor> InnerGetRelevant (HtmlAbstractor context) {
			if (context == null) { return EmptyAbstractorArray; }
			IEnumerable<HtmlAbstractor> nodes = null;
			switch (Axis) {
				case XPathAxis.Ancestor			: nodes = context.GetAncestors();			break;
				case XPathAxis.AncestorOrSelf   : nodes = context.GetAncestorsOrSelf();	break;
				case XPathAxis.Attribute        : nodes = context.GetAttributes(); 		break;
				case XPathAxis.Child            : nodes = context.GetChildren(); 			break;
				case XPathAxis.Descendant       : nodes = context.GetDescendants(); 		break;
				case XPathAxis.DescendantOrSelf : nodes = context.GetDescendantsOrSelf(); 	break;
				case XPathAxis.FollowingSibling : nodes = context.GetNextSibling(); 		break;
				case XPathAxis.Following        : nodes = context.GetNext(); 				break;
				case XPathAxis.Parent           : nodes = context.GetParent(); 			break;
				case XPathAxis.PrecedingSibling : nodes = context.GetPreviousSibling();	break;
				case XPathAxis.Self             : nodes = context.GetSelf(); 				break;
				case XPathAxis.Root             : nodes = context.GetRoot(); 				break;
			}
			// Axes with no case here (for example Preceding or Namespace) leave nodes null
			// and yield an empty result, as does a null context.
			if (nodes == null) { return EmptyAbstractorArray; }
			// NodeType plays no part in this selection; only the axis and Name do.
			return nodes.GetNamed(Name);
		}

	}

}
