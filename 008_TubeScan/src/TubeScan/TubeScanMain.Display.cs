/*
 * Draws the reference image, its exclusion shapes and measurement boxes on the main form, turns
 * per-lane inspection results into roll defect history entries and queued stop signals, and moves
 * many display and diagnostic updates onto the right UI thread.
 * RefreshReferenceImageInTubeScanMain sets the shared scale factors in GD.Settings that
 * ImageToScreenMapping and the exclusion-shape loop depend on, so it has to run before any drawing
 * that maps image points. OutputInspectionResults reads mInspectionResults row by row, writes
 * GD.Production.ActiveRollDefectHistory and feeds the qDefects and qFinalStop queues. The _inv_
 * methods share one pattern: when called off the owning thread they call themselves again through
 * Invoke, MethInvoke or the WPF Dispatcher, and otherwise do the work directly. Live and roll-map
 * images reach the strobe window only under wpfShowLockObject.
 */
using Native;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DomainObjects;
using TubeBase;
using ImageUI;
using TubeControls;
using TubeForms;
using TubeHardware;
using DomainObjects.Inspection;
using System.Reflection;
using TubeWpfControls;

namespace TubeScan
{
	/// <summary>
	/// Description of TubeScanMain.
	/// </summary>
	public partial class TubeScanMain : Form, nqIHardwareInfo
	{
		/// <summary>
		/// Scales the reference image to the picture box width and lays out the overlays on it.
		/// When no reference image is present it does nothing, so the scale factors from the
		/// previous call stay in place.
		/// </summary>
		private void RefreshReferenceImageInTubeScanMain()
		{
			if (GD.Production.ReferenceImagePresent)
			{
				// Horizontal scale in screen pixels per used stripe pixel. Example: a
				// 900-pixel-wide box and 3600 used pixels give 0.25.
				GD.Settings.UserControlWindowScaleWidth = (float)pictureBox_ReferenceImage.Width / GD.Settings.StripeWidthTotalNumberOfUsedPixels;
				// Two repeats of reference lines are shown, so the bitmap height is twice the
				// corrected repeat height.
				int height = 2 * GD.Settings.CameraRepeatHeightCorrected_lines;

				// If one repeat fits within 450 pixels at the width scale, the same scale is used
				// vertically and the aspect ratio is kept. Example: 1600 lines at 0.25 gives 400,
				// so the box becomes 800 pixels high.
				if (GD.Settings.CameraRepeatHeightCorrected_lines * GD.Settings.UserControlWindowScaleWidth <= 450)
				{
					GD.Settings.UserControlWindowScaleHeight = GD.Settings.UserControlWindowScaleWidth;
					pictureBox_ReferenceImage.Height = (int)(height * GD.Settings.UserControlWindowScaleHeight);
					pictureBox_ReferenceImage.SizeMode = PictureBoxSizeMode.Zoom;
				}
				else
				{
					// Otherwise one repeat is squeezed into 450 pixels, so the two repeats fill
					// exactly 900, and the image is stretched with different horizontal and
					// vertical scales. Example: 2000 lines give a height scale of 0.225.
					GD.Settings.UserControlWindowScaleHeight = 450.0f / GD.Settings.CameraRepeatHeightCorrected_lines;
					pictureBox_ReferenceImage.Height = 900;
					pictureBox_ReferenceImage.SizeMode = PictureBoxSizeMode.StretchImage;
				}

				// The line range passed starts NumberOfVisibleExtraLinesBeforeAndAfterRepeat lines
				// into the reference memory and is height lines long.
				referenceBitmap = GD.Memory.mReference.ToBitmap(false, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + height);
				// The crop starts at the top-left corner and keeps the used stripe width and the
				// two-repeat height.
				Rectangle cloneRectangle = new Rectangle(0, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels, height);
				System.Drawing.Bitmap displayImage = referenceBitmap.Clone(cloneRectangle, referenceBitmap.PixelFormat);

				// Only the cropped copy is rotated; referenceBitmap itself stays unrotated.
				if (GD.Settings.bRotateLiveImage)
				{
					displayImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
				}
				pictureBox_ReferenceImage.Image = displayImage;
				// A new transparent bitmap the size of the overlay box replaces the previous
				// overlay, so boxes drawn by earlier calls are discarded.
				pictureBox_ReferenceImageOverlay.Image = new Bitmap(pictureBox_ReferenceImageOverlay.Width, pictureBox_ReferenceImageOverlay.Height);

				// DrawMeasurementData draws into the overlay image assigned just above, so it has
				// to come after that assignment.
				if (tsProductionLicense.LicenseFeatureDistanceMonitoring)
				{
					DrawMeasurementData();
				}

				if (GD.Production.RunFineInspection)
				{
					// The exclusion regions pass through the shape manager to get a shape list.
					// That list is mapped to screen coordinates and then loaded again for display.
					nqShapeManager1.FromShapeList(GD.Settings.ExclusionRegions);
					List<nqShape> displayShapeList = nqShapeManager1.ToShapeList();
					foreach (nqShape tmpShape in displayShapeList)
					{
						// With rotation, the repeat height is added to Y. This is the same mapping
						// as ImageToScreenMapping, written inline.
						int Direction = GD.Settings.bRotateLiveImage ? GD.Settings.CameraRepeatHeightCorrected_lines : 0;
						// Example: X 1100 with a left offset of 100 at width scale 0.25 gives
						// screen X 250.
						tmpShape.Location = new Point((int)((tmpShape.Location.X - GD.Settings.LeftOffsetInReferenceImage) * GD.Settings.UserControlWindowScaleWidth), (int)((tmpShape.Location.Y - GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + Direction) * GD.Settings.UserControlWindowScaleHeight));
						tmpShape.Size = new Size((int)(tmpShape.Size.Width * GD.Settings.UserControlWindowScaleWidth), (int)(tmpShape.Size.Height * GD.Settings.UserControlWindowScaleHeight));
						// Polygons carry their own vertex list, which is mapped point by point on
						// top of the location and size.
						if (tmpShape.ShapeType == nqShapeType.Polygon)
						{
							var polygon = tmpShape as nqShapePolygon;
							for (int i = 0; i < polygon.PolygonPoints.Count; i++)
							{
								polygon.PolygonPoints[i] = new Point((int)((polygon.PolygonPoints[i].X - GD.Settings.LeftOffsetInReferenceImage) * GD.Settings.UserControlWindowScaleWidth), (int)((polygon.PolygonPoints[i].Y - GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + Direction) * GD.Settings.UserControlWindowScaleHeight));
							}
						}
					}
					nqShapeManager1.FromShapeList(displayShapeList);
				}
				else
				{
					// Without fine inspection, no exclusion shapes are shown.
					nqShapeManager1.DeleteAllShapePanels();
				}
			}
		}

		/// <summary>
		/// Draws each measurement zone on the overlay. Zones with two reticles get a line between
		/// them and a labelled box at its midpoint; other zones get a box at the first reticle.
		/// Returns early when no zones are configured. It relies on the scale factors and the
		/// overlay Image that RefreshReferenceImageInTubeScanMain sets up.
		/// </summary>
		private void DrawMeasurementData()
		{
			List<MeasurementData> measurementZones = GD.Settings.mMeasurementSettings.MeasurementZones;
			if (measurementZones == null) return;

			Graphics g = Graphics.FromImage(pictureBox_ReferenceImageOverlay.Image);

			foreach (MeasurementData measurement in measurementZones)
			{
				// Reticles[0] is read for every zone, so each zone is expected to hold at least
				// one reticle.
				Point p1 = ImageToScreenMapping(measurement.Reticles[0].Location);
				Point p2 = p1;

				// Only exactly two reticles produce a connecting line; any other count keeps the
				// box on the first reticle.
				if (measurement.Reticles.Count == 2)
				{
					Point p3 = ImageToScreenMapping(measurement.Reticles[1].Location);
					g.DrawLine(new Pen(new SolidBrush(System.Drawing.Color.Lime), 2f), p1, p3);
					int xMin = (p1.X < p3.X) ? p1.X : p3.X;
					int xMax = (p1.X < p3.X) ? p3.X : p1.X;
					int yMin = (p1.Y < p3.Y) ? p1.Y : p3.Y;
					int yMax = (p1.Y < p3.Y) ? p3.Y : p1.Y;
					// Midpoint of the bounding box of the two points. Example: (10,40) and (50,20)
					// give (30,30).
					p2 = new Point(xMin + (xMax - xMin) / 2, yMin + (yMax - yMin) / 2);
				}
				// A 60 by 18 box centred on p2.
				Rectangle displayBox = new Rectangle(p2.X - 30, p2.Y - 9, 60, 18);
				SolidBrush fontBrush = new SolidBrush(System.Drawing.Color.Black);
				SolidBrush failedBrush = new SolidBrush(System.Drawing.Color.Salmon);
				SolidBrush passedBrush = new SolidBrush(System.Drawing.Color.Lime);
				int currentIndex = measurementZones.IndexOf(measurement);
				// The salmon background appears only while the monitoring timer runs and the zone
				// has failed; in every other case the background is lime.
				SolidBrush bgBrush = (timerDistanceMonitoring.Enabled && measurement.Failed) ? failedBrush : passedBrush;
				g.FillRectangle(bgBrush, displayBox);
				g.DrawRectangle(new Pen(fontBrush), displayBox);
				// Result text is drawn only while the monitoring timer runs, so with the timer
				// stopped the boxes stay empty.
				if (timerDistanceMonitoring.Enabled)
				{
					Font strawberryFont = new Font("Courier New", 8);
					g.DrawString(measurement.DisplayResult, strawberryFont, fontBrush, displayBox.X + 2, displayBox.Y + 2);
				}
			}
			// Invalidate makes the overlay box repaint with the changed image.
			pictureBox_ReferenceImageOverlay.Invalidate();
		}

		/// <summary>
		/// Maps a reference-image point to overlay screen coordinates, using the scale factors set
		/// by RefreshReferenceImageInTubeScanMain. With rotation, the repeat height is added to Y
		/// before scaling. Example: Y 560 with 60 extra lines, no rotation and a height scale of
		/// 0.25 gives 125.
		/// </summary>
		private Point ImageToScreenMapping(Point imagePoint)
		{
			int Direction = GD.Settings.bRotateLiveImage ? GD.Settings.CameraRepeatHeightCorrected_lines : 0;

			int x = (int)((imagePoint.X - GD.Settings.LeftOffsetInReferenceImage) * GD.Settings.UserControlWindowScaleWidth);
			int y = (int)((imagePoint.Y - GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + Direction) * GD.Settings.UserControlWindowScaleHeight);
			return new Point(x, y);
		}

		/// <summary>
		/// The currenty active PDF document will be updated with the inspection result. If there is any defective lane, the tube plant might be stopped by the
		/// defect signal. The tube plant might be stopped by the final stop signal too.
		/// </summary>
		private void OutputInspectionResults(bool aDefectDetected, int aBufferHeight, long aCurrentCameraPosition, long aDataLine, int aRegX, int aRegY, double aRegQuality, long aPosIndex)
		{
			// notSuppressed controls whether signals are queued. With DefectRepeatAccumulation
			// above 0, defects must arrive on that many consecutive calls, and any call without a
			// defect resets the counter. Example: a setting of 3 lets the third consecutive
			// defective call through. A setting of 0 or less never suppresses.
			bool notSuppressed;
			if (GD.Settings.DefectRepeatAccumulation > 0)
			{
				if (aDefectDetected)
				{
					GD.Production.DefectRepeatAccumulated++;
				}
				else
				{
					GD.Production.DefectRepeatAccumulated = 0;
				}
				if (GD.Production.DefectRepeatAccumulated >= GD.Settings.DefectRepeatAccumulation)
				{
					notSuppressed = true;
				}
				else
				{
					notSuppressed = false;
				}
			}
			else
			{
				notSuppressed = true;
			}

			// Collects over all rows whether subscribers must be notified at the end.
			bool aAnyLaneHasDefect = false;
			var _rollDefectHistory = GD.Production.ActiveRollDefectHistory;
			for (int rowIndex = 0; rowIndex < GD.Settings.ImagesPerLane; rowIndex++)
			{
				bool aAnyLaneOfRepeatHasDefect = false;
				for (int missing = 0; missing < GD.Settings.NumberOfLanes; missing++)
				{
					// Result columns start at 1, so the zero-based lane index missing maps to
					// result column missing + 1.
					int laneIndex = missing + 1;
					// A positive result counts as a defect: it raises that lane's defect count and
					// marks the history cell.
					if (mInspectionResults[rowIndex, laneIndex] > 0)
					{
						GD.Settings.Lanes[missing].defect_count++;
						_rollDefectHistory.Set(rowIndex, missing, TubePDFHistory.PdfRollDefectHistory.RollDefectTypes.Defect);
						aAnyLaneOfRepeatHasDefect = true;
						aAnyLaneHasDefect = true;
					}
					else
					{
						// Cells without a defect are recorded as NoDefect or LaneDisabled,
						// depending on the lane's enabled flag.
						if (GD.Settings.Lanes[missing].enabled)
						{
							_rollDefectHistory.Set(rowIndex, missing, TubePDFHistory.PdfRollDefectHistory.RollDefectTypes.NoDefect);
						}
						else
						{
							_rollDefectHistory.Set(rowIndex, missing, TubePDFHistory.PdfRollDefectHistory.RollDefectTypes.LaneDisabled);
						}
					}
				}

				// Signals are queued per row, and only when that row has a defect, suppression
				// lets it through and defect stops are enabled.
				if (aAnyLaneOfRepeatHasDefect && notSuppressed && GD.Settings.DefectStopEnabled)
				{
					// With the live image rotated, the row order is reversed before the offset is
					// computed. Example: with 4 images per lane, row 0 becomes row 3.
					int Row = GD.Settings.bRotateLiveImage ? GD.Settings.ImagesPerLane - 1 - rowIndex : rowIndex;
					if (GD.Settings.UseDefectSignalControl)
					{
						// Position index plus the camera-to-defect distance plus the row's share
						// of the buffer height. Example: Row 1 of 4 with a buffer height of 2000
						// adds 500 lines.
						long aPositionIndex = aPosIndex + GD.Settings.CameraToDefect_lines + (long)(((float)Row / GD.Settings.ImagesPerLane) * aBufferHeight);

						// The camera position passed here is GD.Statistic.AccumulatedLines0, not
						// aCurrentCameraPosition.
						InsertDefectInQueue(GD.Statistic.AccumulatedLines0, aPositionIndex, aDataLine, aRegX, aRegY, aRegQuality);
					}

					if (GD.Settings.UseRewinderControl)
					{
						long dynamicAdditionalFineStopDistance_lines = GD.DynStopDistance_Lines;

						// The slow-down position lies the dynamic stop distance before the
						// final-stop position computed below.
						long aPositionIndex = aPosIndex + GD.Settings.CameraToTarget_lines - dynamicAdditionalFineStopDistance_lines + (long)(((float)Row / GD.Settings.ImagesPerLane) * aBufferHeight);

						InsertSlowDownInQueue(aPositionIndex);

						// The final-stop position uses the target distance plus the same row
						// offset, without the dynamic stop distance.
						aPositionIndex = aPosIndex + GD.Settings.CameraToTarget_lines + (long)(((float)Row / GD.Settings.ImagesPerLane) * aBufferHeight);

						InsertFinalStopInQueue(aCurrentCameraPosition, aPositionIndex, aDataLine, aRegX, aRegY, aRegQuality);
					}
				}

			}
			// Subscribers are notified once per call, after the whole history has been updated,
			// not once per defective row.
			if (aAnyLaneHasDefect)
			{
				// the roll map image is based on GD.Settings.AccumulatedLines0 and the signal reflects the current state of GD.Inspection.Production.ActiveRollDefectHistory
				NotifyDefectSubsribers(GD.Statistic.AccumulatedLines0, aPosIndex, aDataLine, aRegX, aRegY, aRegQuality);
			}
		}

		private void InsertDefectInQueue(long aCurrentCameraPosition, long aPosition, long aDataLine, int aRegX, int aRegY, double aRegQuality)
		{
			GD.Production.qDefects.InsertSignal(aCurrentCameraPosition, aPosition, aDataLine, aRegX, aRegY, aRegQuality);
		}

		private void NotifyDefectSubsribers(long aCurrentCameraPosition, long aPosIndex, long aDataLine, int aRegX, int aRegY, double aRegQuality)
		{
			GD.Production.qDefects.NotifySubscribers(aCurrentCameraPosition, aPosIndex, aDataLine, aRegX, aRegY, aRegQuality);
		}

		private void InsertSlowDownInQueue(long aPosition)
		{
		}

		/// <summary>
		/// aFunctor defaults to null and is passed to the queue as given.
		/// </summary>
		private void InsertFinalStopInQueue(long aCurrentCameraPosition, long aPosition, long aDataLine, int aRegX, int aRegY, double aRegQuality, Func<long, bool> aFunctor = null)
		{
			GD.Production.qFinalStop.InsertSignal(aCurrentCameraPosition, aPosition, aDataLine, aRegX, aRegY, aRegQuality, aFunctor);
		}

		/// <summary>
		/// Images may be shown only while the line lag stays within NumberOfRepeatsToShowInLiveView
		/// + 6 repeats plus 25 lines. Example: 1000-line repeats with 2 repeats shown allow a lag
		/// of up to 8025 lines.
		/// </summary>
		private bool AllowShowImage
		{
			get
			{
				return (GD.Statistic.LineLag <= ((GD.Settings.CameraRepeatHeightCorrected_lines * (GD.Production.NumberOfRepeatsToShowInLiveView + 3 + 3)) + 25));
			}
		}

		private bool IsDynamicRollMap
		{
			get
			{
				// Dynamic roll map mode depends only on whether the window object exists.
				return dynamicRollMapWindow != null;
			}
		}

		private bool IsSnapshotRecording
		{
			get
			{
				return snapshotRecordingClassObject != null;
			}
		}

		//This object is for syncronize calling to the StrobeWindowWPF.
		//To make thread save calling the members, the calling of the
		//method "ShowWPFImage" must put in this lock.

		[System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
		private object MethInvoke(Delegate method)
		{
			// Both overloads leave the thread switch to GD.MethInvoke, with this form as the
			// target.
			return GD.MethInvoke(this, method);
		}
		[System.Runtime.TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
		private object MethInvoke(Action method)
		{
			return GD.MethInvoke(this, method);
		}
		/// <summary>
		/// Calls itself again on the UI thread through Invoke, which blocks the caller until the
		/// button handler has run.
		/// </summary>
		private void _inv_butLiveViewWaitForManualDefectConfirmation()
		{
			if (InvokeRequired)
			{
				Invoke((Action)(() =>
				{
					_inv_butLiveViewWaitForManualDefectConfirmation();
					return;
				}));
			}
			else
			{
				butLiveViewWaitForManualDefectConfirmation();
				return;
			}
		}

		/// <summary>
		/// Shows a live frame in the strobe window. Nothing is shown when live images are off, the
		/// lag is too high, the window is missing or the live view is replaced by roll-map defect
		/// images. Off the window's dispatcher thread it calls itself again synchronously through
		/// Dispatcher.Invoke, so the conditions are checked a second time there.
		/// </summary>
		private void _inv_WPFShowLiveImage(ExclusiveNativeBuffer aLiveBuffer, ExclusiveNativeBuffer aDefectBuffer, bool aIsDefect, int registrationX, int registrationY, int aLeftBound, int aRightBound, int aTop, int aDefectTop, int aShowHeight, System.Windows.Media.PixelFormat aPF)
		{
			if (GD.Production.ShowLiveImages && AllowShowImage && strobeWindowWPF != null && !GD.Production.ReplaceLiveViewByRollMapDefectImage)
			{
				if (!this.strobeWindowWPF.Dispatcher.CheckAccess())
				{
					this.strobeWindowWPF.Dispatcher.Invoke((Action)(() =>
					{
						_inv_WPFShowLiveImage(aLiveBuffer, aDefectBuffer, aIsDefect, registrationX, registrationY, aLeftBound, aRightBound, aTop, aDefectTop, aShowHeight, aPF);
						return;
					}));
				}
				else
				{
					// this ensures the LiveViewBuffer will not be released while it is displayed in the LiveView
					lock (wpfShowLockObject)
					{
						this.strobeWindowWPF.ShowWPFImage(aLiveBuffer, aDefectBuffer, aIsDefect, registrationX, registrationY, aLeftBound, aRightBound, aTop, aDefectTop, aShowHeight, aPF);
					}
				}
			}
		}

		/// <summary>
		/// Counterpart of _inv_WPFShowLiveImage for the opposite
		/// ReplaceLiveViewByRollMapDefectImage setting, so only one of the two shows for a given
		/// setting. Both use wpfShowLockObject to run one at a time.
		/// </summary>
		private void _inv_WPFShowRollMapDefectImage(ExclusiveNativeBuffer aBuffer, ExclusiveNativeBuffer aDefectBuffer, bool aIsDefect, int registrationX, int registrationY, int aLeftBound, int aRightBound, int aTop, int aDefectTop, int aShowHeight, System.Windows.Media.PixelFormat aPF)
		{
			if (GD.Production.ShowLiveImages && AllowShowImage && this.strobeWindowWPF != null && GD.Production.ReplaceLiveViewByRollMapDefectImage)
			{
				if (!this.strobeWindowWPF.Dispatcher.CheckAccess())
				{
					this.strobeWindowWPF.Dispatcher.Invoke((Action)(() =>
					{
						_inv_WPFShowRollMapDefectImage(aBuffer, aDefectBuffer, aIsDefect, registrationX, registrationY, aLeftBound, aRightBound, aTop, aDefectTop, aShowHeight, aPF);
						return;
					}));
				}
				else
				{
					// this ensures the LiveViewBuffer will not be released while it is displayed in the LiveView
					lock (wpfShowLockObject)
					{
						this.strobeWindowWPF.ShowWPFImage(aBuffer, aDefectBuffer, aIsDefect, registrationX, registrationY, aLeftBound, aRightBound, aTop, aDefectTop, aShowHeight, aPF);
					}
				}
			}
		}

		/// <summary>
		/// Applies or removes a 180-degree layout transform on the strobe and defect views to match
		/// bRotateLiveImage. It switches threads through the form's Invoke rather than the WPF
		/// dispatcher.
		/// </summary>
		private void _inv_WPFRotateLiveImage()
		{
			if (strobeWindowWPF != null)
			{
				if (InvokeRequired)
				{
					Invoke((Action)(() =>
					{
						_inv_WPFRotateLiveImage();
						return;
					}));
				}
				else
				{
					// A null transform removes any earlier rotation, and the same transform
					// instance is shared by all five elements.
					var transform = GD.Settings.bRotateLiveImage ? new System.Windows.Media.RotateTransform(180) : null;
					this.strobeWindowWPF.Canvas_StrobeImage.LayoutTransform = transform;
					this.strobeWindowWPF.Canvas_StrobeDefectImage.LayoutTransform = transform;
					this.strobeWindowWPF.Canvas_ReferenceImage.LayoutTransform = transform;

					// Defect images
					this.defectWindowWPF.DefectImage.LayoutTransform = transform;
					this.defectWindowWPF.ReferenceImage.LayoutTransform = transform;
				}
			}
		}

		/// <summary>
		/// Does nothing when defect images are turned off.
		/// </summary>
		private void _inv_WPFShowDefectImage()
		{
			if (GD.Production.ShowDefectImages)
			{
				if (InvokeRequired)
				{
					Invoke((Action)(() =>
					{
						_inv_WPFShowDefectImage();
						return;
					}));
				}
				else
				{
					defectWindowWPF.ShowDefectImage();
				}
			}
		}

		/// <summary>
		/// Same guard and thread switch as _inv_WPFShowDefectImage, but it clears the defect image
		/// instead.
		/// </summary>
		private void _inv_WPFClearDefectImage()
		{
			if (GD.Production.ShowDefectImages)
			{
				if (InvokeRequired)
				{
					Invoke((Action)(() =>
					{
						_inv_WPFClearDefectImage();
						return;
					}));
				}
				else
				{
					defectWindowWPF.ClearDefectImage();
				}
			}
		}

		private void _inv_WPFShowAverageImage(ExclusiveNativeBuffer aBuffer, int aColumnsInUse, int aRowsInUse)
		{
			// Returns before any thread switch when defect images are turned off.
			if (!GD.Production.ShowDefectImages)
				return;

			if (InvokeRequired)
			{
				Invoke((Action)(() =>
				{
					_inv_WPFShowAverageImage(aBuffer, aColumnsInUse, aRowsInUse);
					return;
				}));
			}
			else
			{
				// by cast mono to RGB32 plane
				liveAverageWindowWPF.ShowWPFImage(aBuffer, aColumnsInUse, aRowsInUse, System.Windows.Media.PixelFormats.Bgr32);
			}
		}

		/// <summary>
		/// These helpers switch threads through MethInvoke, which routes through GD.MethInvoke.
		/// </summary>
		private void _inv_ShowDefectQueue(bool navigateToLastRollMapPosition)
		{
			if (InvokeRequired)
			{
				MethInvoke(new Action(() => { _inv_ShowDefectQueue(navigateToLastRollMapPosition); return; }));
			}
			else
			{
				ShowDefectQueue(navigateToLastRollMapPosition);
				return;
			}
		}
		/// <summary>
		/// In dynamic roll map mode it calls CreateDynamicRollMapWindow and, if a window then
		/// exists, can navigate to its last position. Otherwise the queue window is shown from the
		/// current accumulated line count.
		/// </summary>
		private void ShowDefectQueue(bool navigateToLastRollMapPosition)
		{
			if (IsDynamicRollMap)
			{
				CreateDynamicRollMapWindow();
				if ((dynamicRollMapWindow != null) && navigateToLastRollMapPosition)
				{
					dynamicRollMapWindow.NavigateToLastPosition();
				}
			}
			else
			{
				defectQueueWindow.ShowQueue(GD.Statistic.AccumulatedLines0);
			}
		}

		private void _inv_HideDefectQueue()
		{
			if (InvokeRequired)
			{
				MethInvoke(new Action(() => { _inv_HideDefectQueue(); return; }));
			}
			else
			{
				HideDefectQueue();
				return;
			}
		}

		/// <summary>
		/// Releases the dynamic roll map window in dynamic mode; otherwise it hides the queue
		/// window.
		/// </summary>
		private void HideDefectQueue()
		{
			if (IsDynamicRollMap)
			{
				if (dynamicRollMapWindow != null)
				{
					dynamicRollMapWindow.Release();
				}
			}
			else
			{
				defectQueueWindow.Hide();
			}
		}


		private void _inv_ResetRepeatZoneLocation()
		{
			if (InvokeRequired)
			{
				MethInvoke(new Action(() => { _inv_ResetRepeatZoneLocation(); return; }));
			}
			else
			{
				// The current repeat offset is subtracted from the sample zone Y before it is
				// zeroed, so this order matters. Example: zone Y 300 and repeat Y 120 give 180.
				GD.Settings.RegistrationSampleZoneY -= GD.Production.CameraRepeatY;
				GD.Production.CameraRepeatY = 0;
				return;
			}
		}

		private void _inv_ShowNewReference()
		{
			if (InvokeRequired)
			{
				MethInvoke(new Action(() => { _inv_ShowNewReference(); return; }));
			}
			else
			{
				ShowNewReference();
				return;
			}
		}

		private void _inv_ShowNothingToInspectDialogBox()
		{
			if (InvokeRequired)
			{
				MethInvoke(new Action(() => { _inv_ShowNothingToInspectDialogBox(); return; }));
			}
			else
			{
				// The message box is shown on the UI thread with only an OK button.
				nqMessageBox.Show(TubeResources.UserMessages.NOTHING_TO_INSPECT, nqMessageBox.nqMessageBoxButtons.OK);
				return;
			}
		}

		private void _inv_ShowTotalCountWindow()
		{
			if (InvokeRequired)
			{
				MethInvoke(new Action(() => { _inv_ShowTotalCountWindow(); return; }));
			}
			else
			{
				ShowTotalCountWindow();
				return;
			}
		}

		/// <summary>
		/// The diagnostic handlers refresh settings window boxes only while DiagnosisUpdateable is
		/// true. This one receives tick values and shows them in microseconds with one decimal.
		/// </summary>
		private void _inv_Statistic_NewStoreStripeStatisticEvent(long minTime, double averageTime, long maxTime)
		{
			if (settingsWindow.DiagnosisUpdateable)
			{
				if (this.InvokeRequired)
				{
					MethInvoke(new Action(() => { _inv_Statistic_NewStoreStripeStatisticEvent(minTime, averageTime, maxTime); return; }));
				}
				else
				{
					double miniTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
					double averageTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
					double maxTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

					settingsWindow.tbxStripeTimeMin.Text = miniTime2.ToString("0.0");
					settingsWindow.textBox_stripeTimeAverage.Text = averageTime2.ToString("0.0");
					settingsWindow.tbxStripeTimeMax.Text = maxTime2.ToString("0.0");
				}
			}
		}

		/// <summary>
		/// GUI frame times are shown in milliseconds; the other timing handlers here use
		/// microseconds.
		/// </summary>
		private void _inv_Statistic_NewGuiFrameTimeStatisticEvent(long minTime, double averageTime, long maxTime)
		{
			if (settingsWindow.DiagnosisUpdateable)
			{
				if (this.InvokeRequired)
				{
					MethInvoke(new Action(() => { _inv_Statistic_NewGuiFrameTimeStatisticEvent(minTime, averageTime, maxTime); return; }));
				}
				else
				{
					double miniTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMilliseconds(minTime);
					double averageTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMilliseconds(averageTime);
					double maxTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMilliseconds(maxTime);

					settingsWindow.tbxGUIFrameTimeMin.Text = miniTime2.ToString("0.0");
					settingsWindow.textBox_GUIFrameTimeAverage.Text = averageTime2.ToString("0.0");
					settingsWindow.tbxGUIFrameTimeMax.Text = maxTime2.ToString("0.0");
				}
			}
		}

		/// <summary>
		/// Histogram registration timings, converted from ticks to microseconds.
		/// </summary>
		private void _inv_Statistic_NewRegistrationHistogramMethodStatisticEvent(long minTime, double averageTime, long maxTime)
		{
			if (settingsWindow.DiagnosisUpdateable)
			{
				if (this.InvokeRequired)
				{
					MethInvoke(new Action(() => { _inv_Statistic_NewRegistrationHistogramMethodStatisticEvent(minTime, averageTime, maxTime); return; }));
				}
				else
				{
					double miniTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
					double averageTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
					double maxTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

					settingsWindow.tbxHistogramTimeMin.Text = miniTime2.ToString("0.0");
					settingsWindow.textBox_histogramTimeAverage.Text = averageTime2.ToString("0.0");
					settingsWindow.tbxHistogramTimeMax.Text = maxTime2.ToString("0.0");
				}
			}
		}

		/// <summary>
		/// Fine-tuning registration timings, shown in the registrationFineTuning boxes.
		/// </summary>
		private void _inv_Statistic_NewRegistrationNCCMethodStatisticEvent(long minTime, double averageTime, long maxTime)
		{
			if (settingsWindow.DiagnosisUpdateable)
			{
				if (this.InvokeRequired)
				{
					MethInvoke(new Action(() => { _inv_Statistic_NewRegistrationNCCMethodStatisticEvent(minTime, averageTime, maxTime); return; }));
				}
				else
				{
					double miniTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
					double averageTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
					double maxTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

					settingsWindow.textBox_registrationFineTuningTimeMin.Text = miniTime2.ToString("0.0");
					settingsWindow.textBox_registrationFineTuningTimeAverage.Text = averageTime2.ToString("0.0");
					settingsWindow.textBox_registrationFineTuningTimeMax.Text = maxTime2.ToString("0.0");
				}
			}
		}

		/// <summary>
		/// Inspection timings, converted from ticks to microseconds.
		/// </summary>
		private void _inv_Statistic_NewInspectionStatisticEvent(long minTime, double averageTime, long maxTime)
		{
			if (settingsWindow.DiagnosisUpdateable)
			{
				if (this.InvokeRequired)
				{
					MethInvoke(new Action(() => { _inv_Statistic_NewInspectionStatisticEvent(minTime, averageTime, maxTime); return; }));
				}
				else
				{
					double miniTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
					double averageTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
					double maxTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

					settingsWindow.textBox_InspectionMin.Text = miniTime2.ToString("0.0");
					settingsWindow.textBox_InspectionAverage.Text = averageTime2.ToString("0.0");
					settingsWindow.textBox_InspectionMax.Text = maxTime2.ToString("0.0");
				}
			}
		}

		/// <summary>
		/// Thread frame times for processing new stripes, in microseconds.
		/// </summary>
		private void _inv_Statistic_NewProcessNewStripesStatisticEvent(long minTime, double averageTime, long maxTime)
		{
			if (settingsWindow.DiagnosisUpdateable)
			{
				if (this.InvokeRequired)
				{
					MethInvoke(new Action(() => { _inv_Statistic_NewProcessNewStripesStatisticEvent(minTime, averageTime, maxTime); return; }));
				}
				else
				{
					double miniTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(minTime);
					double averageTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(averageTime);
					double maxTime2 = AuxiliaryFunctions.Convert.Time.FromTicksToMicroseconds(maxTime);

					settingsWindow.tbxThreadFrametimeMin.Text = miniTime2.ToString("0.0");
					settingsWindow.textBox_threadFrametimeAverage.Text = averageTime2.ToString("0.0");
					settingsWindow.tbxThreadFrametimeMax.Text = maxTime2.ToString("0.0");
				}
			}
		}

		/// <summary>
		/// Line lag arrives in lines and is converted to millimetres by the camera resolution.
		/// Example: 400 lines at 0.1 mm gives 40.0.
		/// </summary>
		private void _inv_Statistic_NewLineLagStatisticEvent(long minLineLag, double averageLineLag, long maxLineLag)
		{
			if (settingsWindow.DiagnosisUpdateable)
			{
				if (this.InvokeRequired)
				{
					MethInvoke(new Action(() => { _inv_Statistic_NewLineLagStatisticEvent(minLineLag, averageLineLag, maxLineLag); return; }));
				}
				else
				{
					double miniLag2 = GD.Settings.CameraResolution_mm * minLineLag;
					double averageLag2 = GD.Settings.CameraResolution_mm * averageLineLag;
					double maxLag2 = GD.Settings.CameraResolution_mm * maxLineLag;

					settingsWindow.textBox_lineLagMin.Text = miniLag2.ToString("0.0");
					settingsWindow.textBox_lineLagAverage.Text = averageLag2.ToString("0.0");
					settingsWindow.textBox_lineLagMax.Text = maxLag2.ToString("0.0");
				}
			}
		}

		/// <summary>
		/// Shows coarse registration, fine-tuning deltas and the precision to three decimals, only
		/// while the diagnosis display can be updated.
		/// </summary>
		private void _inv_UpdateRegistrationText(sRegistration aRegistrationXY, sRegistration registrationFineTuningDeltaXY, double fineRegistrationPrecision)
		{
			if (settingsWindow.DiagnosisUpdateable)
			{
				if (this.InvokeRequired)
				{
					MethInvoke(new Action(() => { _inv_UpdateRegistrationText(aRegistrationXY, registrationFineTuningDeltaXY, fineRegistrationPrecision); return; }));
				}
				else
				{
					settingsWindow.tbxRegistrationX.Text = aRegistrationXY.RegX.ToString();
					settingsWindow.tbxRegistrationY.Text = aRegistrationXY.RegY.ToString();
					settingsWindow.textBox_RegistrationFineTuningX.Text = registrationFineTuningDeltaXY.RegX.ToString();
					settingsWindow.textBox_RegistrationFineTuningY.Text = registrationFineTuningDeltaXY.RegY.ToString();
					settingsWindow.textBox_FineRegistrationPrecision.Text = fineRegistrationPrecision.ToString("0.000");
				}
			}
		}
	}
}
