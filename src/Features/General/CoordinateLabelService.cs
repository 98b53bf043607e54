/*
 * Creates coordinate labels as straight MLeaders with MText on a dedicated layer, formats the
 * coordinate text, and recognises labels by that layer alone. Create resolves the text height from
 * settings read in their own transaction, builds the leader in model space in a second
 * transaction, and hooks the reactor after committing, so later edits to the label refresh its
 * text.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class CoordinateLabelService
    {
        /// <summary>
        /// Layer membership is the only marker IsCoordinateLabel checks: any MLeader on this layer
        /// is refreshed, and a label moved off it stops updating.
        /// </summary>
        public const string LayerName = "CADQTO-坐标标注";

        public static CoordinateLabelSettings ReadSettings(Database database)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                CoordinateLabelSettings settings = CoordinateLabelSettings.Read(database, transaction);
                transaction.Commit();
                return settings;
            }
        }

        public static ObjectId Create(Document document, Point3d worldPoint, Point3d worldAnchor)
        {
            Database database = document.Database;
            CoordinateLabelSettings settings = ReadSettings(database);
            // Example: DIMSCALE 50 and paper height 3.5 give height 175 and a landing gap of 0.3 ×
            // 175 = 52.5.
            double textHeight = settings.ResolveModelTextHeight(database);

            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                ObjectId layerId = EnsureLayer(database, transaction);
                BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);

                MLeader leader = new MLeader
                {
                    LayerId = layerId,
                    ContentType = ContentType.MTextContent,
                    LeaderLineType = LeaderType.StraightLeader,
                    ArrowSize = 0,
                    EnableLanding = true,
                    LandingGap = textHeight * 0.3,
                    TextAttachmentType = TextAttachmentType.AttachmentBottomOfBottom,
                    MText = new MText
                    {
                        Contents = FormatContents(worldPoint, settings),
                        TextHeight = textHeight,
                    },
                };
                // The first vertex is the labelled point, which the reactor reads back; the last
                // vertex is the text anchor.
                int leaderIndex = leader.AddLeader();
                int lineIndex = leader.AddLeaderLine(leaderIndex);
                leader.AddFirstVertex(lineIndex, worldPoint);
                leader.AddLastVertex(lineIndex, worldAnchor);

                ObjectId id = modelSpace.AppendEntity(leader);
                transaction.AddNewlyCreatedDBObject(leader, true);
                transaction.Commit();
                // Hooking after the commit means the creation itself is not queued; repeat calls
                // are cheap because EnsureHooked skips hooked databases.
                CoordinateLabelReactor.EnsureHooked(document);
                return id;
            }
        }

        /// <summary>
        /// Z is ignored and \P is an MText paragraph break; e.g. (1234.5, 678.25) with Decimals 2
        /// gives "1234.50\P678.25", or "678.25\P1234.50" with SwapXY.
        /// </summary>
        public static string FormatContents(Point3d worldPoint, CoordinateLabelSettings settings)
        {
            double x = settings.SwapXY ? worldPoint.Y : worldPoint.X;
            double y = settings.SwapXY ? worldPoint.X : worldPoint.Y;
            string format = "F" + settings.Decimals.ToString();
            return x.ToString(format) + "\\P" + y.ToString(format);
        }

        public static bool IsCoordinateLabel(DBObject dbObject)
        {
            MLeader leader = dbObject as MLeader;
            if (leader == null)
            {
                return false;
            }

            try
            {
                // Compared ignoring case, as AutoCAD layer names are; any exception while reading
                // the layer counts as not a label.
                return string.Equals(leader.Layer, LayerName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The layer table is upgraded to write only when the layer is missing; the new layer keeps
        /// default properties.
        /// </summary>
        private static ObjectId EnsureLayer(Database database, Transaction transaction)
        {
            LayerTable table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (table.Has(LayerName))
            {
                return table[LayerName];
            }

            table.UpgradeOpen();
            LayerTableRecord record = new LayerTableRecord();
            record.Name = LayerName;
            ObjectId id = table.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
            return id;
        }
    }
}
