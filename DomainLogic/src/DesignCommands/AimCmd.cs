/*
 * Lets the user pick a luminaire and then a target point, and turns the luminaire so its
 * orientation points from its basepoint to that target. A luminaire can come from the preselection
 * in Start or through StepComplete, and both paths go through TrySetupFromSelection. That method
 * switches to point input and makes a duplicate that is used only for preview. GetPreviewEntities
 * reorients that duplicate on each cursor move and draws witness lines, while PointSelected
 * applies the same ComputeAimMatrix result to the real luminaire and commits it as one change.
 * Surface snapping is on during point input and is switched off again on a pick or on Cancel.
 */
using System.Linq;
using DomainData;
using DomainLogic.ObjectSnap;
using DomainData.Project;
using DomainData.DrawingEntity;
using System.Collections.Generic;
using DomainLogic.Services;
using DomainLogic.DesignCommands.Properties;
using System;
using System.Drawing;

namespace DomainLogic.DesignCommands
{
    internal class AimCmd : BaseDesignCmd
    {
        /// <summary>
        /// The luminaire being aimed; it stays unchanged until PointSelected commits, and a
        /// non-null value marks that setup has happened.
        /// </summary>
        ProductInsert? product = null;
        /// <summary>
        /// Duplicate of product whose orientation follows the cursor in the preview, so the real
        /// entity only changes on the final pick.
        /// </summary>
        ProductInsert? previewProduct = null;
        /// <summary>
        /// Snap result from the latest preview or pick, kept so the snap marker drawn by
        /// AddSnapPreview matches the point used for aiming.
        /// </summary>
        PickPointData lastSnapPt;

        public AimCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "aim";
            DisplayName = "Aim";
            Description = "Aim a luminaire at a target point";
            Summary = "Aim points a selected luminaire's beam toward a target location you pick in the drawing. Select the luminaire you want to direct, then click the target point where you want the beam focused.\n\nThe luminaire rotates so its photometric axis points toward the target, accounting for the current tilt and pan settings. A preview line shows the aimed direction before you confirm. This command is useful for directional fixtures such as spotlights and track lights when you need to illuminate a specific object or area.";
            InputMode = InputMode.Selection;
            HotKeys = new List<HotKey> { new HotKey { CommandName = Name, Key = "a", ShiftPressed = true } };
            CanRightClickRepeat = true;
            SelectableTypes = new List<Type> { typeof(ProductInsert) };
            DisallowPlaceholders = true;
        }

        public override void Start()
        {
            if (TrySetupFromSelection())
            {
                // Seeds the first preview with a point 8 units back along the negative K axis of
                // the luminaire's current orientation, so a preview can be drawn before the cursor
                // moves; the origin is used if there is no duplicate.
                var previewPickPoint = (previewProduct != null) ? previewProduct.Basepoint - (previewProduct.OrientationMatrix.K * 8.0) : new XYZ();
                OnPreviewUpdated(GetPreviewEntities(new RawPickData(previewPickPoint)));
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select a luminaire to aim"));
            }
        }

        private bool TrySetupFromSelection()
        {
            var selected = SelectedEntities?.OfType<ProductInsert>().FirstOrDefault();
            if (selected == null)
            {
                return false;
            }
            product = selected;
            previewProduct = (ProductInsert)product.Duplicate();
            InputMode = InputMode.Basepoint;
            // Surface snapping is enabled only while the aim point is being picked; Cancel and
            // PointSelected switch it back off.
            ObjectSnap.Settings.SurfaceSnap = true;
            var change = new EntityChange();
            // The original luminaire is reported as removed in this status change while its
            // duplicate is previewed; Cancel reports it as added again.
            change.TrackRemoved(product);
            OnStatusChanged(new DesignerCommandStatus("Select aim point", change));
            return true;
        }

        public override void Cancel()
        {
            ObjectSnap.Settings.SurfaceSnap = false;

            if (product is not null)
            {
                var change = new EntityChange();
                change.TrackAdded(product);
                OnStatusChanged(new DesignerCommandStatus("", change));
            }
            base.Cancel();
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            if (product != null && previewProduct != null)
            {
                lastSnapPt = GetSnap(point);
                var aimPt = lastSnapPt.Point;
                List<IDrawingEntity> entities = new List<IDrawingEntity>();

                // When the snapped point equals the basepoint there is no direction, so the
                // duplicate keeps its last orientation and no witness lines are drawn.
                if (aimPt != product.Basepoint)
                {
                    previewProduct.OrientationMatrix = ComputeAimMatrix(product.Basepoint, aimPt);

                    if (WitnessLine.ValidVerticies([product.Basepoint, aimPt]))
                    {
                        WitnessLine witness = new(
                            [
                                product.Basepoint,
                                aimPt
                            ], drawingId, Color.Red, point.CameraExtents, point.Camera)
                        {
                            ShowAngle = true,
                            Style = new LineStyle(LineStyle.DashPattern.DashDotDash)
                        };
                        entities.Add(witness);

                        // The vertical and horizontal legs are drawn only when the target is more
                        // than 1 unit away in X or Y; for example base (0,0,10) and aim (3,4,0)
                        // add a leg from (0,0,10) to (0,0,0) and one from (0,0,0) to (3,4,0).
                        if (Math.Abs(aimPt.X - product.Basepoint.X) > 1.0 || Math.Abs(aimPt.Y - product.Basepoint.Y) > 1.0)
                        {
                            var zLine = new XYZ[] { product.Basepoint, new(product.Basepoint.X, product.Basepoint.Y, aimPt.Z) };
                            if (WitnessLine.ValidVerticies(zLine))
                            {
                                WitnessLine zLineEntity = new(zLine, drawingId, Color.Red, point.CameraExtents, point.Camera)
                                {
                                    Style = new LineStyle(LineStyle.DashPattern.Dashed)
                                };
                                entities.Add(zLineEntity);
                            }

                            var horizLine = new XYZ[] { new(product.Basepoint.X, product.Basepoint.Y, aimPt.Z), aimPt };
                            if (WitnessLine.ValidVerticies(horizLine))
                            {
                                WitnessLine horizLineEntity = new(horizLine, drawingId, Color.Red, point.CameraExtents, point.Camera)
                                {
                                    Style = new LineStyle(LineStyle.DashPattern.Dashed)
                                };
                                entities.Add(horizLineEntity);
                            }
                        }
                    }
                }

                entities.Add(previewProduct);
                AddSnapPreview(ref entities, lastSnapPt);
                return new DesignerCommandPreview("Pick aim point", entities.ToArray());
            }
            // Before a luminaire is chosen, only the snap marker is previewed, with an empty
            // prompt.
            var snapPt = GetSnap(point);
            return new DesignerCommandPreview("", GetSnapPreview(snapPt));
        }

        public override bool PointSelected(RawPickData point)
        {
            // Picks are ignored until a luminaire has been set up, since there is nothing to aim
            // yet.
            if (InputMode == InputMode.Selection || product == null)
            {
                return false;
            }

            lastSnapPt = GetSnap(point);
            var aimPt = lastSnapPt.Point;

            // A target equal to the basepoint is rejected and the command keeps waiting for
            // another pick.
            if (aimPt == product.Basepoint)
            {
                OnStatusChanged(new DesignerCommandStatus("Cannot aim at the luminaire's own position — pick a different point"));
                return false;
            }

            // The pick is snapped again here rather than reusing the preview state, so the
            // committed orientation matches this pick's snap.
            product.OrientationMatrix = ComputeAimMatrix(product.Basepoint, aimPt);

            var change = new EntityChange()
            {
                Label = "Aim luminaire"
            };
            change.TrackChanged(product);
            var entityChange = project.CommitChange(change);

            ObjectSnap.Settings.SurfaceSnap = false;
            OnEnded(new DesignerCommandResult()
            {
                Status = "Aim complete",
                Success = true,
                Entities = entityChange
            });
            return false;
        }

        public override bool StepComplete()
        {
            // In selection mode, confirming the selection starts point input, and the command ends
            // unsuccessfully if no luminaire is selected.
            if (InputMode == InputMode.Selection)
            {
                if (!TrySetupFromSelection())
                {
                    OnEnded(new DesignerCommandResult()
                    {
                        Status = "No luminaire selected",
                        Success = false
                    });
                }
                else
                {
                    OnStatusChanged(new DesignerCommandStatus("Pick aim point"));
                }
            }
            else
            {
                // Completing a step after point input has begun ends the command as cancelled
                // without aiming.
                OnEnded(new DesignerCommandResult()
                {
                    Status = "Cancelled",
                    Success = false
                });
            }
            return true;
        }

        /// <summary>
        /// Computes an OrientationMatrix that makes a luminaire at <paramref name="from"/> point toward <paramref name="to"/>.
        /// </summary>
        internal static OrientationMatrix ComputeAimMatrix(XYZ from, XYZ to)
        {
            // The direction becomes two angles: Rz is the heading measured from +Y toward +X, and
            // Rx tilts from straight down, so aiming straight down gives zero rotations. For
            // example, (0,0,10) to (0,0,0) gives (0,0,-1), Rz = Atan2(0,0) = 0 and Rx = Asin(1) -
            // π/2 = 0; a target at (0,5,10) gives Rz = 0 and Rx = -π/2; a target at (5,0,10) gives
            // Rz = π/2.
            XYZ direction = to - from;
            // Points closer than 1e-6 give no usable direction, so a default-constructed matrix is
            // returned instead of normalizing a near-zero vector.
            if (direction.Magnitude < 1e-6)
            {
                return new OrientationMatrix();
            }

            direction.Normalize();
            double Rz = Math.Atan2(direction.X, direction.Y);
            // Clamp keeps rounding after Normalize from pushing Z slightly outside [-1, 1], where
            // Asin would return NaN.
            double Rx = Math.Asin(-Math.Clamp(direction.Z, -1.0, 1.0)) - (Math.PI / 2.0);
            return new OrientationMatrix(Rz, Rx, 0.0);
        }
    }
}
