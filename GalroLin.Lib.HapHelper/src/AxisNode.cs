using CodePlex.XPathParser;
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace GalroLin.Lib.HapHelper
{
    /// <summary>
    /// One location step of a parsed query: picks nodes along Axis from a context node, then keeps
    /// only those matching Name.
    /// </summary>
    public class AxisNode : XPathNode {
		public XPathAxis Axis { get; set; }
		public XPathNodeType NodeType { get; set; }
		public string Name { get; set; }

		public override void Dump(int indent) {
			base.Dump(indent);
			DumpString(indent + 1, "Axis: {0}", Axis);
			DumpString(indent + 1, "NodeType: {0}", NodeType);
			DumpString(indent + 1, "Name: {0}", Name);
		}

		protected override IEnumerable<HtmlAbstractor> InnerGetRelevant (HtmlAbstractor context) {
			if (context == null) { return EmptyAbstractorArray; }
			IEnumerable<HtmlAbstractor> attributes = null;
			switch (Axis) {
				case XPathAxis.Ancestor			: attributes = context.GetAncestors();			break;
				case XPathAxis.AncestorOrSelf   : attributes = context.GetAncestorsOrSelf();	break;
				case XPathAxis.Attribute        : attributes = context.GetAttributes(); 		break;
				case XPathAxis.Child            : attributes = context.GetChildren(); 			break;
				case XPathAxis.Descendant       : attributes = context.GetDescendants(); 		break;
				case XPathAxis.DescendantOrSelf : attributes = context.GetDescendantsOrSelf(); 	break;
				case XPathAxis.FollowingSibling : attributes = context.GetNextSibling(); 		break;
				case XPathAxis.Following        : attributes = context.GetNext(); 				break;
				case XPathAxis.Parent           : attributes = context.GetParent(); 			break;
				case XPathAxis.PrecedingSibling : attributes = context.GetPreviousSibling();	break;
				case XPathAxis.Self             : attributes = context.GetSelf(); 				break;
				case XPathAxis.Root             : attributes = context.GetRoot(); 				break;
			}
			// Axes with no case here (for example Preceding or Namespace) leave attributes null
			// and yield an empty result, as does a null context.
			if (attributes == null) { return EmptyAbstractorArray; }
			// The name filter applies to every axis, including Self, Parent and Root; the result
			// is lazy where GetNamed is.
			return attributes.GetNamed(Name);
		}

	}

}
