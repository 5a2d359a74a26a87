/*
 * Represents a tree of text-labelled nodes. Each node's ChildNodes list is created empty on its
 * first read, so it is never null.
 */
namespace Seldelio.ZENDAVIK.WPF.Controls
{
    using System.Collections.Generic;

    public class TreeViewNode
    {
        private List<TreeViewNode> childNodes;
        private string text;

        public TreeViewNode()
        {
        }

        public TreeViewNode(string text)
        {
            this.text = text;
        }

        /// <summary>
        /// Children are added by changing the returned list, since the property has no setter.
        /// </summary>
        public List<TreeViewNode> ChildNodes
        {
            get
            {
                if (this.childNodes == null)
                {
                    this.childNodes = new List<TreeViewNode>();
                }
                return this.childNodes;
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value; 
            }
        }


    }
}
