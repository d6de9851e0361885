using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace BrimeBex
{
    /// <summary>
    /// A drawing's database seen through one transaction
    /// </summary>
    public class AcadDrawing
    {
        public Database Database;
        public Transaction Transaction;

        public AcadDrawing(Database db, Transaction tran)
        {
            Database = db;
            Transaction = tran;
        }

        /// <summary>
        /// The open document whose database this is, else null
        /// </summary>
        public Document Document
        {
            get
            {
                foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    if (doc.Database == Database)
                        return doc;
                }
                return null;
            }
        }

        public BlockTable Blocks(OpenMode mode = OpenMode.ForRead)
        {
            return (BlockTable)Transaction.GetObject(Database.BlockTableId, mode);
        }
    }

    /// <summary>
    /// A block definition of a drawing
    /// </summary>
    public class AcadBlock
    {
        public BlockTableRecord Block;
        private readonly AcadDrawing mDwg;

        public AcadBlock(BlockTableRecord btr, AcadDrawing dwg)
        {
            Block = btr;
            mDwg = dwg;
        }

        /// <summary>
        /// The block's name; for an anonymous variant of a dynamic block the dynamic block's name
        /// </summary>
        public string EffectiveName()
        {
            if (Block.IsAnonymous)
            {
                foreach (ObjectId id in mDwg.Blocks())
                {
                    var btr = (BlockTableRecord)mDwg.Transaction.GetObject(id, OpenMode.ForRead);
                    if (btr.IsDynamicBlock && btr.GetAnonymousBlockIds().Contains(Block.ObjectId))
                        return btr.Name;
                }
            }
            return Block.Name;
        }

        /// <summary>
        /// Names of the anonymous variants of this dynamic block
        /// </summary>
        public List<string> AllLinkedUnnamedBlocks()
        {
            var names = new List<string>();
            if (Block.IsDynamicBlock)
            {
                foreach (ObjectId id in Block.GetAnonymousBlockIds())
                    names.Add(((BlockTableRecord)mDwg.Transaction.GetObject(id, OpenMode.ForRead)).Name);
            }
            return names;
        }
    }

    /// <summary>
    /// A block reference of a drawing
    /// </summary>
    public class AcadBlockReference
    {
        public BlockReference BlockReference;
        public AcadDrawing Drawing;

        public AcadBlockReference(BlockReference bref, AcadDrawing dwg)
        {
            BlockReference = bref;
            Drawing = dwg;
        }

        /// <summary>
        /// Value of a dynamic property
        /// </summary>
        public object GetDynProp(string name)
        {
            return FindDynProp(name).Value;
        }

        /// <summary>
        /// Set a dynamic property; a double or a text is converted to the property's type
        /// </summary>
        public object GetDynProp(string name, object value)
        {
            DynamicBlockReferenceProperty prop = FindDynProp(name);
            prop.Value = Convert.ChangeType(value, prop.Value.GetType(), CultureInfo.InvariantCulture);
            return prop.Value;
        }

        private DynamicBlockReferenceProperty FindDynProp(string name)
        {
            foreach (DynamicBlockReferenceProperty prop in BlockReference.DynamicBlockReferencePropertyCollection)
            {
                if (prop.PropertyName == name)
                    return prop;
            }
            throw new ArgumentException("No dynamic property " + name);
        }
    }
}
