/*
 * Lets the user pick a piece of text in the drawing, possibly nested inside a block, and then read
 * or replace its contents. SelectAndGetText prompts for the pick and stores the string, the
 * ObjectId and a TextType tag in a TextInfo. UpdateText later reopens that ObjectId for write and
 * uses the tag to decide which property to set. CopyTextToTarget chains the two to push a given
 * string into a second picked entity. Each step runs in its own transaction on the working
 * database, so the entity is not held open between the read and the write.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace telvaRel.Common
{
    public static class TextHelper
    {
        /// <summary>
        /// Snapshot of a picked text entity. ObjectId and Type are what UpdateText needs to reopen
        /// and edit it, and AttributeTag is filled only for attribute references.
        /// </summary>
        public class TextInfo
        {
            public string TextString { get; set; }
            public ObjectId ObjectId { get; set; }
            public TextType Type { get; set; }
            public string AttributeTag { get; set; }
        }

        /// <summary>
        /// SelectAndGetText only ever sets AttributeReference, DBText, MText or MLeader. Any other
        /// value passed to UpdateText falls to its default branch, and nothing is changed.
        /// </summary>
        public enum TextType
        {
            DBText,
            MText,
            AttributeReference,
            AttributeDefinition,
            Dimension,
            Leader,
            MLeader,
            Unknown
        }

        /// <summary>
        /// Returns null when the prompt is cancelled, the entity cannot be opened, it lives in an
        /// external reference, it is not a supported text type, an MLeader carries no text, or
        /// reading throws. A message goes to the editor in each of these cases except the cancelled
        /// prompt.
        /// </summary>
        public static TextInfo SelectAndGetText(Editor ed)
        {
            Database db = HostApplicationServices.WorkingDatabase;
            TextInfo result = null;

            // Select text entity using nested entity selection
            PromptNestedEntityOptions textOptions = new PromptNestedEntityOptions("\nSelect text to edit: ");
            textOptions.AllowNone = false;

            // Nested selection returns the picked sub-entity itself, so text or attributes inside
            // a block reference can be chosen directly instead of the whole block.
            PromptNestedEntityResult textResult = ed.GetNestedEntity(textOptions);
            
            if (textResult.Status != PromptStatus.OK)
                return null;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    Entity entity = tr.GetObject(textResult.ObjectId, OpenMode.ForRead) as Entity;
                    if (entity == null)
                    {
                        ed.WriteMessage("\nCould not open selected entity.");
                        tr.Commit();
                        return null;
                    }
                    
                    // Check if the entity is from an XREF (external reference)
                    // OpenMode.ForRead does not throw exceptions for XREF entities, only for OpenMode.ForWrite
                    BlockTableRecord ownerBlock = tr.GetObject(entity.BlockId, OpenMode.ForRead) as BlockTableRecord;
                    // The external-reference flag is on the owning block record, not on the
                    // entity. Rejecting the entity here spares UpdateText a ForWrite open that
                    // would throw.
                    if (ownerBlock != null && ownerBlock.IsFromExternalReference)
                    {
                        ed.WriteMessage("\nCannot edit text in XREF. Text from external references is read-only.");
                        tr.Commit();
                        return null;
                    }
                    
                    // AttributeReference is tested before DBText because it derives from DBText.
                    // In the other order, attributes would be tagged as plain DBText and lose
                    // their Tag.
                    if (entity is AttributeReference attRef)
                    {
                        result = new TextInfo
                        {
                            TextString = attRef.TextString,
                            ObjectId = textResult.ObjectId,
                            Type = TextType.AttributeReference,
                            AttributeTag = attRef.Tag
                        };
                    }
                    else if (entity is DBText dbText)
                    {
                        result = new TextInfo
                        {
                            TextString = dbText.TextString,
                            ObjectId = textResult.ObjectId,
                            Type = TextType.DBText
                        };
                    }
                    else if (entity is MText mText)
                    {
                        result = new TextInfo
                        {
                            TextString = mText.Contents,
                            ObjectId = textResult.ObjectId,
                            Type = TextType.MText
                        };
                    }
                    else if (entity is MLeader mLeader)
                    {
                        // Handle MLeader - check if it contains text
                        MText mLeaderText = mLeader.MText;
                        // When the leader has no MText, result stays null and only a message is
                        // written.
                        if (mLeaderText != null)
                        {
                            result = new TextInfo
                            {
                                TextString = mLeaderText.Contents,
                                ObjectId = textResult.ObjectId,
                                Type = TextType.MLeader
                            };
                        }
                        else
                        {
                            ed.WriteMessage("\nSelected MLeader does not contain text.");
                        }
                    }
                    else
                    {
                        ed.WriteMessage("\nSelected entity is not a supported text type.");
                    }

                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\nError reading text: {ex.Message}");
                    tr.Abort();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the entity reopened by textInfo.ObjectId matches the recorded
        /// textInfo.Type and its text was set. A null textInfo or a null or empty newText returns
        /// false at once, so this method cannot clear text to an empty string.
        /// </summary>
        public static bool UpdateText(TextInfo textInfo, string newText, Editor ed)
        {
            if (textInfo == null || string.IsNullOrEmpty(newText))
                return false;

            Database db = HostApplicationServices.WorkingDatabase;
            bool success = false;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    // Each case reopens the entity for write and casts it with as. An object that
                    // no longer matches the recorded type therefore leaves success false without
                    // throwing.
                    switch (textInfo.Type)
                    {
                        case TextType.DBText:
                            DBText dbText = tr.GetObject(textInfo.ObjectId, OpenMode.ForWrite) as DBText;
                            if (dbText != null)
                            {
                                dbText.TextString = newText;
                                success = true;
                            }
                            break;

                        case TextType.MText:
                            MText mText = tr.GetObject(textInfo.ObjectId, OpenMode.ForWrite) as MText;
                            if (mText != null)
                            {
                                mText.Contents = newText;
                                success = true;
                            }
                            break;

                        case TextType.AttributeReference:
                            AttributeReference attRef = tr.GetObject(textInfo.ObjectId, OpenMode.ForWrite) as AttributeReference;
                            if (attRef != null)
                            {
                                attRef.TextString = newText;
                                success = true;
                            }
                            break;

                        case TextType.MLeader:
                            MLeader mLeader = tr.GetObject(textInfo.ObjectId, OpenMode.ForWrite) as MLeader;
                            if (mLeader != null)
                            {
                                MText mLeaderText = mLeader.MText;
                                if (mLeaderText != null)
                                {
                                    mLeaderText.Contents = newText;
                                    // The edited MText is assigned back through the MLeader's
                                    // MText property so that the leader takes the new contents.
                                    mLeader.MText = mLeaderText;
                                    success = true;
                                }
                                else
                                {
                                    ed.WriteMessage("\nMLeader does not contain text to update.");
                                }
                            }
                            break;

                        default:
                            ed.WriteMessage("\nUnsupported text type for editing.");
                            break;
                    }

                    // Any path that did not set success ends in Abort, so nothing opened for write
                    // is kept.
                    if (success)
                    {
                        tr.Commit();
                        ed.WriteMessage("\nText updated successfully.");
                    }
                    else
                    {
                        tr.Abort();
                    }
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\nError updating text: {ex.Message}");
                    tr.Abort();
                }
            }

            return success;
        }

        /// <summary>
        /// Writes sourceText into a second entity that the user picks. It reuses SelectAndGetText
        /// for the pick and for the xref and type checks, and UpdateText for the write. Returns
        /// false for empty source text, a cancelled or rejected pick, or a failed update.
        /// </summary>
        public static bool CopyTextToTarget(string sourceText, Editor ed)
        {
            if (string.IsNullOrEmpty(sourceText))
            {
                ed.WriteMessage("\nNo text to copy.");
                return false;
            }

            ed.WriteMessage($"\nCopying text: \"{sourceText}\"");
            ed.WriteMessage("\nSelect target text entity to paste into:");

            TextInfo targetInfo = SelectAndGetText(ed);
            if (targetInfo == null)
            {
                ed.WriteMessage("\nNo valid target text selected.");
                return false;
            }

            bool success = UpdateText(targetInfo, sourceText, ed);
            
            if (success)
            {
                ed.WriteMessage("\nText copied successfully.");
                return success;
            }
            else
            {
                ed.WriteMessage("\nFailed to copy text.");
                return success;
            }
        }
    }
} 
