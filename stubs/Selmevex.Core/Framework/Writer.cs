// Stand-in for the Selmevex Core host's published-data writer framework (host program, not part of this repository).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Selmevex.Core.Framework.Writer
{
    /// <summary>
    /// Writes nested objects, lists and properties in some output format.
    /// </summary>
    public interface IGenericFormatter
    {
        bool SupportsLists { get; }
        bool IncludeExtraInformation { get; }
        string TableHeaderName { get; }
        string TableValuePropertyName { get; }
        string XmlValuePropertyName { get; }
        void Start();
        string End();
        void StartObject(string objectName, int? cadEntityId = null);
        void EndObject(string objectName);
        void StartList(string listName);
        void EndList(string listName);
        void AddObjectProperty(string propertyName, object nativeValue, string textValue);
        void AddObjectProperty(string propertyName, string textValue);
        void AddObjectValue(object nativeValue, string textValue);
        void AddBareListItem(object nativeValue, string textValue);
        void WriteNestedArray(string[] collection, bool isLastNestedArray);
    }

    /// <summary>
    /// A formatter that keeps a stack of the open objects and lists and hands each step to its subclass.
    /// </summary>
    public abstract class GenericFormatter : IGenericFormatter
    {
        /// <summary>
        /// Kinds of stack frames.
        /// </summary>
        public enum FrameType
        {
            Object,
            List
        }

        /// <summary>
        /// An open object or list.
        /// </summary>
        public class FormatFrame
        {
            public FormatFrame(string name, FrameType type)
            {
                Name = name;
                Type = type;
            }

            public string Name { get; }
            public FrameType Type { get; }

            /// <summary>
            /// Gets the number of items started in this list so far.
            /// </summary>
            public int CurrentListCount { get; internal set; }

            public bool FirstObjectProperty { get; set; } = true;
            public bool FirstListItem { get; set; } = true;
        }

        /// <summary>
        /// The open frames; the root object frame is at the bottom.
        /// </summary>
        protected readonly Stack<FormatFrame> stack = new Stack<FormatFrame>();

        public abstract bool SupportsLists { get; }
        public abstract bool IncludeExtraInformation { get; }
        public abstract string TableHeaderName { get; }
        public abstract string TableValuePropertyName { get; }
        public abstract string XmlValuePropertyName { get; }

        protected FormatFrame CurrentStackFrame => stack.Peek();

        protected FrameType CurrentStackFrameType => CurrentStackFrame.Type;

        /// <summary>
        /// Gets the frame below the current one.
        /// </summary>
        protected FormatFrame PreviousStackFrame => stack.Skip(1).First();

        public void Start()
        {
            stack.Clear();
            stack.Push(new FormatFrame(null, FrameType.Object));
            OnStart();
        }

        public string End()
        {
            return OnEnd();
        }

        public void StartObject(string objectName, int? cadEntityId = null)
        {
            Push(objectName, FrameType.Object);
            OnStartObject(objectName, cadEntityId);
        }

        public void EndObject(string objectName)
        {
            OnEndObject(objectName);
            stack.Pop();
        }

        public void StartList(string listName)
        {
            Push(listName, FrameType.List);
            OnStartList(listName);
        }

        public void EndList(string listName)
        {
            OnEndList(listName);
            stack.Pop();
        }

        public void AddObjectProperty(string propertyName, object nativeValue, string textValue)
        {
            OnAddObjectProperty(propertyName, nativeValue, textValue);
        }

        public void AddObjectProperty(string propertyName, string textValue)
        {
            OnAddObjectProperty(propertyName, textValue, textValue);
        }

        public void AddObjectValue(object nativeValue, string textValue)
        {
            OnAddObjectProperty(nativeValue, textValue);
        }

        public void AddBareListItem(object nativeValue, string textValue)
        {
            CurrentStackFrame.CurrentListCount++;
            OnAddBareListItem(nativeValue, textValue);
        }

        public abstract void WriteNestedArray(string[] collection, bool isLastNestedArray);

        private void Push(string name, FrameType type)
        {
            if (CurrentStackFrameType == FrameType.List)
            {
                CurrentStackFrame.CurrentListCount++;
            }
            stack.Push(new FormatFrame(name, type));
        }

        protected abstract void OnStart();
        protected abstract void OnStartObject(string objectName, int? cadEntityId);
        protected abstract void OnEndObject(string objectName);
        protected abstract void OnStartList(string listName);
        protected abstract void OnEndList(string listName);
        protected abstract void OnAddObjectProperty(string propertyName, object nativeValue, string textValue);
        protected abstract void OnAddObjectProperty(object nativeValue, string textValue);
        protected abstract void OnAddBareListItem(object nativeValue, string textValue);
        protected abstract string OnEnd();
    }

    /// <summary>
    /// A NaN met while writing published data.
    /// </summary>
    public class NaNInJsonException : Exception
    {
        public NaNInJsonException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// How the JSON pretty printer lays out its output.
    /// </summary>
    public class JsonPPStrategyContext
    {
    }

    /// <summary>
    /// Indents JSON text.
    /// </summary>
    public class JsonPrettyPrinter
    {
        public JsonPrettyPrinter(JsonPPStrategyContext context)
        {
        }

        /// <summary>
        /// Puts each property and list item of the JSON text on its own line, indented by its depth;
        /// the text may be a fragment (an object not yet closed).
        /// </summary>
        public string PrettyPrint(string json)
        {
            var result = new StringBuilder(json.Length * 2);
            var depth = 0;
            var inString = false;
            for (var i = 0; i < json.Length; i++)
            {
                var c = json[i];
                if (inString)
                {
                    result.Append(c);
                    if (c == '\\')
                    {
                        result.Append(json[++i]);
                    }
                    inString = c != '"';
                    continue;
                }

                switch (c)
                {
                    case '{':
                    case '[':
                        result.Append(c).Append(NewLine(++depth));
                        break;
                    case '}':
                    case ']':
                        result.Append(NewLine(--depth)).Append(c);
                        break;
                    case ',':
                        result.Append(c).Append(NewLine(depth));
                        break;
                    case ':':
                        result.Append(": ");
                        break;
                    case '"':
                        inString = true;
                        result.Append(c);
                        break;
                    default:
                        if (!char.IsWhiteSpace(c))
                        {
                            result.Append(c);
                        }
                        break;
                }
            }
            return result.ToString();
        }

        private static string NewLine(int depth)
        {
            return "\r\n" + new string(' ', 4 * depth);
        }
    }
}
