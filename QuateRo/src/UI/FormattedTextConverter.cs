/*
 * Turns XML markup, or plain text as a fallback, into a WPF FlowDocument for one-way data binding.
 * Convert resolves the value to an XElement, and RenderDocument maps each top-level child to a
 * Block through RenderBlock and Render. Render switches on the tag's local name, and RenderInlines
 * recurses through mixed content, keeping only the Inline results. If loading or rendering throws,
 * a string input becomes a single plain paragraph.
 */
namespace QuateRo.UI {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Documents;

	using System.Xml;
	using System.Xml.Linq;


	public class FormattedTextConverter : IValueConverter {
		private string headingSpanStylePrefix = String.Empty;
		/// <summary>
		/// Null is stored as empty so the concatenation in Render always yields a key. For example,
		/// a prefix of "Heading" on an h2 produces "Headingh2".
		/// </summary>
		public string HeadingSpanStylePrefix { get { return this.headingSpanStylePrefix; } set { this.headingSpanStylePrefix = value ?? String.Empty; } }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value == null) {
				return null;
			}

			// Values are passed through unchanged unless the binding target can hold a
			// FlowDocument, such as a FlowDocument or object target.
			if (!targetType.IsAssignableFrom(typeof(FlowDocument))) {
				return value;
			}

			// attempt to convert to an XML element first
			try {
				// A string that is not well-formed XML throws in XElement.Load and is caught
				// below. That is how plain text reaches RenderText.
				var element = GetXmlElement(value);
				if (element == null) {
					return value;
				} else {
					return this.RenderDocument(element);
				}
			} catch { /* don't really care what kind of exception might have been generated, but only because 'value' might be a String */ }

			var text = (value as String);
			if (text != null) {
				return this.RenderText(text);
			}

			// Only reached when an exception was thrown for a non-string value, such as a faulty
			// XmlReader.
			return null;
		}
		object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotSupportedException();
		}

		private XElement GetXmlElement(object value) {
			var element = (value as XElement);
			if (element != null) {
				return element;
			}

			var text = (value as String);
			if (text != null) {
				return XElement.Load(new StringReader(text));
			}

			var xmlReader = (value as XmlReader);
			if (xmlReader != null) {
				return XElement.Load(xmlReader);
			}

			var xmlNode = (value as XmlNode);
			if (xmlNode != null) {
				return XElement.Load(new XmlNodeReader(xmlNode));
			}

			return null;
		}

		private FlowDocument RenderDocument(XElement root) {
			// An element with only text, such as "<x>hello</x>", becomes one paragraph holding
			// "hello".
			if (!root.HasElements) {
				return RenderText(root);
			}

			var flowDocument = new FlowDocument();
			// Elements() skips text nodes that sit directly under the root beside elements.
			// Children whose tag Render does not recognise produce null and are dropped.
			flowDocument.Blocks.AddRange(root.Elements().Select(e => new {
				element = e,
				render = RenderBlock(e)
			}).Where(a => a.render != null).Select(a => a.render));

			return flowDocument;
		}

		private FlowDocument RenderText(XElement element) {
			return RenderText(element.Value);
		}

		private FlowDocument RenderText(String text) {
			return new FlowDocument(new Paragraph(new Run(text)));
		}

		/// <summary>
		/// The result is a Block for p, ul and ol, an Inline for text and inline tags, and null for
		/// anything else.
		/// </summary>
		private TextElement Render(XNode element) {
			var text = (element as XText);
			if (text != null) {
				return new Run(text.Value);
			}

			var wrapped = (element as XElement);
			if (wrapped == null || wrapped.NodeType != XmlNodeType.Element) {
				return null;
			}

			switch (wrapped.Name.LocalName) {
				case "p":
					return this.RenderParagraph(wrapped);
				case "ul": case "ol":
					return this.RenderList(wrapped);
			}

			Span span = null;

			switch (wrapped.Name.LocalName) {
				case "strong":
					span = new Bold();
					break;
				case "em":
					span = new Italic();
					break;
				case "u":
					span = new Underline();
					break;
				case "h1": case "h2": case "h3": case "h4": case "h5": case "h6": case "h7": case "h8": case "h9":
					span = new Span();
					span.SetResourceReference(FrameworkContentElement.StyleProperty, this.HeadingSpanStylePrefix + wrapped.Name.LocalName);
					break;
				case "a":
					// The explicit string cast yields a null CommandParameter when href is absent.
					span = new Hyperlink();
					(span as Hyperlink).Command = UiHelpers.OpenUrlCommand;
					(span as Hyperlink).CommandParameter = (string)wrapped.Attribute("href");
					break;
				default:
					return null;
			}

			span.Inlines.AddRange(RenderInlines(wrapped));
			return span;
		}

		private List RenderList(XElement element) {
			var theList = new List();

			switch (element.Name.LocalName) {
				case "ul":
					theList.MarkerStyle = TextMarkerStyle.Disc;
					break;
				case "ol":
					theList.MarkerStyle = TextMarkerStyle.Decimal;
					break;
			}

			// Only direct li children are used, and each item is flattened into one paragraph.
			// Block content inside an li, such as a nested p, is therefore discarded.
			foreach (var item in element.Elements("li")) {
				var listItem = new ListItem();
				listItem.Blocks.Add(RenderBlock(RenderInlines(item)));

				theList.ListItems.Add(listItem);
			}

			return theList;
		}

		private Paragraph RenderParagraph(XElement element) {
			var theParagraph = new Paragraph();
			theParagraph.Inlines.AddRange(RenderInlines(element));
			return theParagraph;
		}

		private Block RenderBlock(XElement element) {
			var renderedElement = Render(element);


			// Inline results are wrapped in a paragraph so top-level tags like strong can still
			// sit in Blocks.
			var inline = (renderedElement as Inline);
			if (inline != null) {
				return new Paragraph(inline);
			}

			return (renderedElement as Block);
		}

		private Block RenderBlock(IEnumerable<Inline> inlines) {
			var theParagraph = new Paragraph();
			theParagraph.Inlines.AddRange(inlines);
			return theParagraph;
		}

		private IEnumerable<Inline> RenderInlines(XElement element) {
			// A leaf element yields its text as one Run. Otherwise Nodes() keeps text and elements
			// in document order, and non-Inline results are skipped.
			if (!element.HasElements) {
				yield return new Run(element.Value);
				yield break;
			}

			foreach (var e in element.Nodes()) {
				var inline = Render(e) as Inline;
				if (inline == null) {
					continue;
				}

				yield return inline;
			}
		}
	}
}
