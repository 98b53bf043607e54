/*
 * Turns a component and its kind spec into a styled, drawing-scale solid in a given space, then
 * tags it for takeoff. Append runs in a fixed order: fill the default section shape, validate,
 * build the geometry, scale it from metres to drawing units, ensure the layer and style, and
 * append the entity to the space. It then fills the kind, global id and type id, attaches the
 * model XData and a quantity record, and measures the solid's volume back in metres. For opening
 * kinds it also binds to the host. Everything must run inside one open transaction, with the space
 * opened for write, as CurrentSpace provides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public static class Model3DWriter
    {
        public static string DefaultLayer(Model3DKindSpec spec)
        {
            // A null spec or a blank spec layer falls through to the fixed fallback name.
            if (!string.IsNullOrWhiteSpace(spec?.Layer)) return spec.Layer;
            return "三维构件";
        }

        public static Model3DWriteResult Append(Transaction transaction, Database database, BlockTableRecord space,
                                                Model3DComponent component, Model3DKindSpec spec, string appId,
                                                string? layer = null)
        {
            if (component == null) throw new ArgumentNullException(nameof(component));
            // A missing spec is reported as an unknown kind, because the spec is looked up from
            // component.Kind.
            if (spec == null) throw new InvalidOperationException("未知构件类型：" + component.Kind);
            // The default section shape is written into the caller's component before validation,
            // so Validate and Build both see it.
            if (string.IsNullOrWhiteSpace(component.SectionShape) && !string.IsNullOrWhiteSpace(spec.DefaultSectionShape))
                component.SectionShape = spec.DefaultSectionShape;

            // Validate returns null when the component is acceptable; any text aborts before
            // anything is added to the drawing.
            string problems = Model3DMath.Validate(component, spec);
            if (problems != null) throw new InvalidOperationException(problems);

            Model3DSolidFactory.BuildResult built = Model3DSolidFactory.Build(component, spec);
            // Build warnings become the exception message, joined with "；", and a generic message
            // is used when there are none.
            if (built.Entity == null)
                throw new InvalidOperationException(built.Warnings.Count > 0 ? string.Join("；", built.Warnings) : "几何生成失败");

            // 约定单位为米。几何仍按「图纸单位」生成，此处统一换算。
            double mpu = TakeoffUnits.MetersPerUnit((int)database.Insunits);
            // Geometry is built in metres, so it is scaled by component.Scale over
            // metres-per-unit. For example, Scale 1 with a metres-per-unit of 0.001 gives 1000,
            // and a 1 m edge becomes 1000 drawing units.
            double scaleFactor = component.Scale / mpu;
            // Skips the transform when the factor is effectively 1.
            if (Math.Abs(scaleFactor - 1d) > 1e-12)
                built.Entity.TransformBy(Matrix3d.Scaling(scaleFactor, Point3d.Origin));

            string targetLayer = string.IsNullOrWhiteSpace(layer) ? DefaultLayer(spec) : layer;
            // The layer must exist before the entity's Layer is set. Layer style and entity style
            // are both chosen from the caller's Kind, which is replaced by spec.Kind only
            // afterwards.
            EnsureLayer(transaction, database, targetLayer, component.Kind);
            built.Entity.Layer = targetLayer;
            Model3DStyle.ApplyToEntity(built.Entity, Model3DStyle.For(component.Kind));
            // The entity is appended and registered with the transaction before tagging, so it has
            // the handle and ObjectId used below.
            space.AppendEntity(built.Entity);
            transaction.AddNewlyCreatedDBObject(built.Entity, true);

            // Stored kind is the spec's value, whatever spelling the caller passed.
            component.Kind = spec.Kind;
            // A global id is generated only when the drawing options ask for one and none is
            // present; an existing id is kept.
            if (Model3DTypeLibrary.GetOptions(transaction, database).EmitGlobalId && string.IsNullOrWhiteSpace(component.GlobalId))
                component.GlobalId = Model3DGlobalId.New();
            // With no type given, a default type for the kind is ensured, titled by spec.Title or
            // else by the kind.
            if (string.IsNullOrWhiteSpace(component.TypeId))
                component.TypeId = Model3DTypeLibrary.EnsureDefaultType(transaction, database, appId, component.Kind, spec.Title ?? component.Kind);

            // The payload JSON is taken after Kind, GlobalId and TypeId are filled, so it carries
            // them.
            Model3DXData.Attach(transaction, database, built.Entity, appId, new Model3DTag
            {
                GlobalId = component.GlobalId,
                Kind = component.Kind,
                Code = component.Code,
                TypeId = component.TypeId,
                PayloadJson = Model3DJson.ToJson(component),
            });

            // 构件自己就是工程量的源。
            Model3DQuantities quantities = Model3DMath.Compute(component, spec);
            // The unit is normalised once, and the quantity type, value and measure are all
            // derived from that same unit.
            string unit = QuantityTag.NormalizeUnit(spec.Unit);
            QuantityTag.Attach(transaction, built.Entity, new QuantityRecord
            {
                Type = QuantityTag.TypeForUnit(unit),
                Unit = unit,
                Value = QuantityTag.ValueFor(unit, quantities),
                Measure = QuantityTag.MeasureForUnit(unit),
                Source = "component",
                Basis = BasisFor(spec),
                Note = spec.Note,
            });

            // Volume is converted back to cubic metres by cubing metres-per-unit: 1e9 cubic
            // drawing units at 0.001 gives 1 m³. Non-Solid3d entities, or a failed mass-properties
            // query, leave 0.
            double solidVolume = 0d;
            try
            {
                if (built.Entity is Solid3d solid) solidVolume = solid.MassProperties.Volume * mpu * mpu * mpu;
            }
            catch { }

            var result = new Model3DWriteResult
            {
                Handle = built.Entity.Handle.ToString(),
                Layer = targetLayer,
                Quantities = quantities,
                SolidVolume = solidVolume,
                GeometryScale = scaleFactor,
            };
            // Build warnings are carried into the result even on success.
            result.Warnings.AddRange(built.Warnings);

            // 洞口类构件自动扣宿主。
            if (spec.BindsHostOpening)
            {
                // A binding failure does not undo the appended opening; it is turned into a
                // warning.
                try
                {
                    result.Warnings.AddRange(Model3DOpeningBinder.Bind(
                        transaction, database, space, built.Entity.ObjectId, component, spec, appId));
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("洞口绑定失败（" + ex.Message + "）——门窗已建，墙未扣洞");
                }
            }

            return result;
        }

        /// <summary>
        /// Only m3 uses VolumeFormula and only m2 uses AreaFormula; other units fall back to the
        /// default basis. For example, unit m3 with formula " L*B*H " gives the type title + " =
        /// L*B*H".
        /// </summary>
        private static string BasisFor(Model3DKindSpec spec)
        {
            string unit = QuantityTag.NormalizeUnit(spec?.Unit);
            string? formula = unit == "m3" ? spec?.VolumeFormula : unit == "m2" ? spec?.AreaFormula : null;
            string type = QuantityTag.TypeForUnit(unit);
            return string.IsNullOrWhiteSpace(formula)
                ? QuantityTag.DefaultBasis(type)
                : QuantityTag.TitleOf(type) + " = " + formula!.Trim();
        }

        /// <summary>
        /// A blank layer name does nothing. The table is opened for read and upgraded only when a
        /// layer has to be restyled or created.
        /// </summary>
        public static void EnsureLayer(Transaction transaction, Database database, string? layer, string? kind = null)
        {
            if (string.IsNullOrWhiteSpace(layer)) return;
            Model3DStyleRule style = Model3DStyle.For(kind);
            var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            LayerTableRecord ltr;
            if (layerTable.Has(layer))
            {
                var existing = (LayerTableRecord)transaction.GetObject(layerTable[layer], OpenMode.ForRead);
                // An existing layer is restyled only when ShouldRecolor accepts it; otherwise its
                // current look is kept.
                if (!Model3DStyle.ShouldRecolor(existing)) return;
                existing.UpgradeOpen();
                Model3DStyle.ApplyToLayer(existing, style);
                return;
            }
            layerTable.UpgradeOpen();
            ltr = new LayerTableRecord { Name = layer };
            Model3DStyle.ApplyToLayer(ltr, style);
            layerTable.Add(ltr);
            transaction.AddNewlyCreatedDBObject(ltr, true);
        }

        /// <summary>
        /// Opens the current space for write, ready to pass to Append as the target space.
        /// </summary>
        public static BlockTableRecord CurrentSpace(Transaction transaction, Database database)
            => (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
    }
}
