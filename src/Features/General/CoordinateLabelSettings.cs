/*
 * Drawing-level coordinate-label settings kept in an Xrecord under a fixed key of the named
 * objects dictionary, so they travel with the drawing. Read starts from defaults, overlays values
 * by group code and clamps the result; Write clamps and replaces the whole record.
 * ResolveModelTextHeight turns the paper height into a model-space height using DIMSCALE.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace CadQuantityTakeoffToolbox.Features.General
{
    public sealed class CoordinateLabelSettings
    {
        /// <summary>图纸上的字高（mm），实际模型字高 = DIMSCALE × 图纸字高。</summary>
        public double PaperTextHeight = 3.5;
        /// <summary>
        /// Number of decimals in the label text, clamped to 0–6.
        /// </summary>
        public int Decimals = 3;
        /// <summary>
        /// When true, the label shows Y first and X second; stored as short 1 or 0 under group code
        /// 70.
        /// </summary>
        public bool SwapXY;

        private const string DictionaryKey = "CADQTO_COORD_SETTINGS";

        /// <summary>
        /// Any missing or unreadable part leaves the defaults, and values read before a failure are
        /// kept.
        /// </summary>
        public static CoordinateLabelSettings Read(Database database, Transaction transaction)
        {
            CoordinateLabelSettings settings = new CoordinateLabelSettings();
            try
            {
                DBDictionary root = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!root.Contains(DictionaryKey))
                {
                    return settings;
                }

                Xrecord record = (Xrecord)transaction.GetObject(root.GetAt(DictionaryKey), OpenMode.ForRead);
                foreach (TypedValue value in record.Data)
                {
                    // Code 40 holds the height, 70 the swap flag, 90 the decimals; other codes and
                    // values of the wrong type are ignored, e.g. {40: 5.0, 90: 9} gives height 5,
                    // decimals 6, no swap.
                    switch (value.TypeCode)
                    {
                        case 40:
                            if (value.Value is double heightValue) settings.PaperTextHeight = heightValue;
                            break;
                        case 70:
                            if (value.Value is short swapValue) settings.SwapXY = swapValue == 1;
                            break;
                        case 90:
                            if (value.Value is int decimalsValue) settings.Decimals = decimalsValue;
                            break;
                    }
                }
            }
            catch
            {
            }

            // Validation runs on every path, including defaults and partial reads.
            settings.Validate();
            return settings;
        }

        public void Write(Database database, Transaction transaction)
        {
            Validate();
            // The dictionary is upgraded to write only when the record must be added.
            DBDictionary root = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            Xrecord record;
            if (root.Contains(DictionaryKey))
            {
                record = (Xrecord)transaction.GetObject(root.GetAt(DictionaryKey), OpenMode.ForWrite);
            }
            else
            {
                root.UpgradeOpen();
                record = new Xrecord();
                root.SetAt(DictionaryKey, record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }

            // The whole data list is replaced in 40, 70, 90 order, the codes Read expects.
            record.Data = new ResultBuffer(
                new TypedValue(40, PaperTextHeight),
                new TypedValue(70, (short)(SwapXY ? 1 : 0)),
                new TypedValue(90, Decimals));
        }

        /// <summary>模型空间真实字高 = 注释比例(DIMSCALE) × 图纸字高。DIMSCALE=0 时按 1:1 处理。</summary>
        public double ResolveModelTextHeight(Database database)
        {
            double dimscale = 1.0;
            try
            {
                if (database != null)
                {
                    dimscale = database.Dimscale;
                }
            }
            catch
            {
            }
            // A DIMSCALE of zero or below, or a failed read, counts as 1.
            if (dimscale <= 0)
            {
                dimscale = 1.0;
            }

            // Example: DIMSCALE 100 × 3.5 = 350; DIMSCALE 0.1 × 3.5 = 0.35 is raised to the 0.5
            // floor.
            return Math.Max(0.5, dimscale * PaperTextHeight);
        }

        /// <summary>
        /// Returns the raw DIMSCALE, which can be 0, unlike ResolveModelTextHeight; a null database
        /// or a read failure gives 1.
        /// </summary>
        public static double ReadDrawingScale(Database database)
        {
            try
            {
                return database?.Dimscale ?? 1.0;
            }
            catch
            {
                return 1.0;
            }
        }

        public CoordinateLabelSettings Clone()
        {
            return new CoordinateLabelSettings
            {
                PaperTextHeight = PaperTextHeight,
                Decimals = Decimals,
                SwapXY = SwapXY,
            };
        }

        /// <summary>
        /// Non-positive height resets to 3.5, height above 1000 is capped at 1000, and decimals are
        /// clamped to 0–6.
        /// </summary>
        private void Validate()
        {
            if (PaperTextHeight <= 0)
            {
                PaperTextHeight = 3.5;
            }
            if (PaperTextHeight > 1000.0)
            {
                PaperTextHeight = 1000.0;
            }
            if (Decimals < 0)
            {
                Decimals = 0;
            }
            if (Decimals > 6)
            {
                Decimals = 6;
            }
        }
    }
}
