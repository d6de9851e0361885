/*
 * A plain holder pairing a block's ObjectId with a string-to-string attribute dictionary that
 * starts empty and can be replaced, including with null.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace BrimeBex
{
    public class BlockInfo
    {
        private ObjectId blockId;

        public ObjectId BlockId
        {
            get
            {
                return this.blockId;
            }
            set
            {
                this.blockId = value;
            }
        }

        public Dictionary<string, string> Attributes
        {
            get
            {
                return this.attributes;
            }
            set
            {
                this.attributes = value;
            }
        }

        private Dictionary<string, string> attributes = new Dictionary<string, string>();
    }
}
