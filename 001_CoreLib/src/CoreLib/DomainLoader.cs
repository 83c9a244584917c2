/*
 * Renders a trace-route snapshot onto an NGraphics canvas in one pass: a header with the target
 * and a latency key, a results table with a latency chart column, one time graph per hop, comment
 * lines and a bottom strip. InsertEmulator sizes every section first, asks the callback for a
 * canvas of the total height, then draws each section and moves the origin down by that section's
 * height. Because of this, each drawing method works in coordinates local to its own section. The
 * per-hop graph methods share the margins held in _Converter, and CleanStub recomputes them from
 * text measurements before each hop is drawn. Colours come from DockingPaneDictionary.JoinDisk
 * over AddinSerializer keys, and most methods are virtual, so a derived class can change how one
 * section looks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seldevel.ViewModel;
using NGraphics;
using System.Runtime.CompilerServices;
using Seldevel;

namespace CoreLib
{
    public partial class DomainLoader
    {
        /// <summary>
        /// Pairs a column definition with its display state, so the table code can walk columns in
        /// display order with the definition and the width both at hand.
        /// </summary>
        protected class ViewLayout
        {
            SolutionContext mColumnDefinition;
            Seldevel.ViewModel.ColumnDisplayState mDisplayState;

            public SolutionContext Definition { get => mColumnDefinition; set => mColumnDefinition = value; }
            public Seldevel.ViewModel.ColumnDisplayState DisplayState { get => mDisplayState; set => mDisplayState = value; }
        }

        /// <summary>
        /// Creates the target canvas; InsertEmulator calls it exactly once, with the full image
        /// width and the summed height of all sections.
        /// </summary>
        public delegate ICanvas ConnectionEventArgs(double width, double height);

        /// <summary>
        /// PixelScale and PixelAccuracy are both 1, so in DisconnectComponent and LoadSolution the
        /// scaling steps leave values unchanged and only the floor has an effect.
        /// </summary>
        const double PixelScale = 1;
        const double PixelAccuracy = 1;
        const double MinimumMarkSize = 2;
        /// <summary>
        /// Length in pixels of each dash, and of each gap, in the latency grid lines that OpenStub
        /// draws.
        /// </summary>
        const double DashLength = 7;
        const double RowHeight = 22;
        /// <summary>
        /// Allocate returns this value as the header height.
        /// </summary>
        const double DefaultHeaderHeight = 66;
        const double AxisHeight = 22;
        const int DefaultFontSize = 12;

        /// <summary>
        /// Graph margins: activeData is the left margin, firstContainer the right, sessionCache the
        /// top, and propStoreLength the bottom strip that holds the time axis. The constructor sets
        /// all four to 20, and CleanStub overwrites them from font measurements before each hop
        /// graph.
        /// </summary>
        public PathSerializer _Converter;

        /// <summary>
        /// _EntitlementManager supplies the hop nodes and the licence mode, mTraceResults the table
        /// rows, target host and time range, and _DisplayConfig the latency thresholds and
        /// packet-loss settings.
        /// </summary>
        DomainEditor _EntitlementManager;
        FormTable mTraceResults;
        Seldevel.Settings.DisplaySettings _DisplayConfig;

        /// <summary>
        /// Keeps the three collaborators and gives the graph margins a starting value before any
        /// measurement has been made.
        /// </summary>
        public DomainLoader(FormTable aTraceResults, DomainEditor aEntitlementManager, Seldevel.Settings.DisplaySettings aDisplayConfig)
        {
            // FunctionDesigner.JoinDisk receives the value by ref before any field is written; all
            // four margins are then set to the same 20-pixel default.
            PathSerializer Margins = default(PathSerializer);
            FunctionDesigner.JoinDisk(ref Margins);
            Margins.propStoreLength = 20;
            Margins.sessionCache = 20;
            Margins.activeData = 20;
            Margins.firstContainer = 20;
            _Converter = Margins;
            _EntitlementManager = aEntitlementManager;
            mTraceResults = aTraceResults;
            _DisplayConfig = aDisplayConfig;
        }

        /// <summary>
        /// Static fonts shared by every instance and built once. TemplateQueue.OrderStub chooses
        /// between two font names, and MediumFont is one point larger, for the header values.
        /// </summary>
        public static NGraphics.Font TitleFont = TemplateQueue.OrderStub ? new NGraphics.Font(MenuItemInfo.JoinDisk(1873), 12) : new NGraphics.Font(MenuItemInfo.JoinDisk(1858), 12);
        public static NGraphics.Font MediumFont = TemplateQueue.OrderStub ? new NGraphics.Font(MenuItemInfo.JoinDisk(1873), 13) : new NGraphics.Font(MenuItemInfo.JoinDisk(1858), 13);

        /// <summary>
        /// Our expected size from the footer.
        /// </summary>
        public double AllocateImage()
        {
            // Two rows are reserved beyond the result rows, one for the column headers and one for
            // the summary row. With 10 results and rows of 22 this gives 12 * 22 = 264.
            // InsertEmulator uses this value as the height of the table section.
            return (mTraceResults.RowCount + 2) * UpdateOptions();
        }

        //
        // Draws the trace route image onto the provided canvas.
        //
        public void InsertEmulator(double Width, double Height, DirectoryLoader aViewModel, EmulatorResolver aColumnDefinitions, ConnectionEventArgs GetCanvasCallback)
        {
            // Nodes are sorted by HopNumber so the hop graphs stack from top to bottom in route
            // order.
            var Nodes = _EntitlementManager.DisconnectComponent();
            var SortedNodes = Nodes.OrderBy((x) => x.HopNumber).ToList();

            //
            // Grab our collection of comments.
            //
            double CommentHeight = 0;
            List<Seldevel.Model.IComment> GraphComments = null;
            if (SortedNodes.Count > 0)
            {
                // Comments are taken from the first node only, and each one gets its own 22-pixel
                // line below the graphs.
                GraphComments = SortedNodes[0].ExtractAssembly(true);
                CommentHeight = GraphComments.Count * 22; // comments are always 22 high.
            }

            //
            // Determine image size.
            //
            var HeaderHeight = Allocate();
            var FooterHeight = AllocateImage();
            var GraphHeight = SortedNodes.Count * Height;
            var GraphAxisHeight = SelectDockingPane();
            // For example, a 66 header, a 264 table, three hops of Height 150, a 22 axis strip and
            // two comments (44) give a TotalHeight of 846.
            double TotalHeight = HeaderHeight + FooterHeight + GraphHeight + GraphAxisHeight + CommentHeight;

            // We know the final image dimensions, we can render directly into the ICanvas.
            var Canvas = GetCanvasCallback(Width, TotalHeight);

            // The background fill is wrapped in Save/Restore. The translations that follow are
            // not, so they accumulate and each one moves the origin to the top of the next
            // section.
            Canvas.SaveState();
            CanvasEx.FillRectangle(Canvas, 0, 0, Width, TotalHeight, DockingPaneDictionary.JoinDisk(AddinSerializer.outputList));
            Canvas.RestoreState();

            // Each section is drawn at the current origin, and the origin then moves down by that
            // section's height.
            OrderStub(Canvas, new Size(Width, HeaderHeight));
            CanvasEx.Translate(Canvas, 0, HeaderHeight);

            ShowPciture(Canvas, new Size(Width, FooterHeight), aViewModel, aColumnDefinitions);
            CanvasEx.Translate(Canvas, 0, FooterHeight);

            // Every hop graph gets the same Height, and DisconnectComponent draws it in local
            // coordinates.
            for (int i = 0; i < SortedNodes.Count; i++)
            {
                DisconnectComponent(SortedNodes.ElementAt(i), Canvas, new Size(Width, Height));
                CanvasEx.Translate(Canvas, 0, Height);
            }

            //
            // Add comments if we have any.
            //
            if (GraphComments != null)
            {
                foreach (var Comment in GraphComments.OrderBy((y) => y.Date))
                {
                    // Each line is the comment's local date, a separator and the comment text. A
                    // rect Y of 19 places the text inside the 22-pixel line.
                    var commentText = ServerInfo.JoinDisk(Comment.Date.ToLocalTime().ToString(), MenuItemInfo.JoinDisk(1708), Comment.Contents);
                    Canvas.DrawText(commentText, new Rect(4, 19, Width, 22), TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(NGraphics.Colors.Black));
                    CanvasEx.Translate(Canvas, 0, 22);
                }
            }

            // The bottom strip is drawn last, below everything else, using the height from
            // SelectDockingPane.
            UpdateFunction(Canvas, new Size(Width, GraphAxisHeight));
        }

        //
        // Makes sure a rectangle is rounded so it does not result in an anti aliased pixel artifact.
        //
        void SaveSelection(ref Rect rect)
        {
            // Only the position is rounded; width and height are kept, so text drawn from the rect
            // starts on a whole pixel.
            rect.X = Math.Round(rect.X);
            rect.Y = Math.Round(rect.Y);
        }

        //
        // Measures the width of a text in the given font.
        //
        protected virtual double JoinDisk(NGraphics.ICanvas canvas, NGraphics.Font font, string text)
        {
            // Because this is virtual, a derived class can measure differently; GenerateAction
            // passes it as the width callback for the tick-mark labels.
            return canvas.MeasureText(text, font).Width;
        }

        //
        // Adds a dashed line between two points that share either their X or their Y position.
        //
        protected virtual void RemoveAspect(List<PathOp> path, Point start, Point end, double dashLength, double offset = 0)
        {
            // When start and end share Y, the dashes run along X; otherwise they run along Y at
            // start.X. Only the start is shifted by offset, not the end.
            bool VerticalLine = start.Y == end.Y;
            double StartPosition = VerticalLine ? start.X + offset : start.Y + offset;
            double EndPosition = VerticalLine ? end.X : end.Y;
            // Each pass adds one dash and then skips a gap of the same length, clamping the last
            // dash to the end. From 0 to 20 with dash 7 and offset 5, the dashes cover 5–12 and
            // 19–20. Nothing is added when the start is already at or past the end.
            for (double i = StartPosition; i < EndPosition;)
            {
                double StrokeEnd = Math.Min(i + dashLength, EndPosition);
                if (VerticalLine)
                {
                    path.Add(new MoveTo(i, start.Y));
                    path.Add(new LineTo(StrokeEnd, start.Y));
                }
                else
                {
                    path.Add(new MoveTo(start.X, i));
                    path.Add(new LineTo(start.X, StrokeEnd));
                }
                i += dashLength * 2;
            }
        }

        //
        // Height of the header.
        //
        protected virtual double Allocate()
        {
            // InsertEmulator uses this as the header section height, and OrderStub uses it to
            // centre the latency key vertically.
            return DefaultHeaderHeight;
        }

        //
        // Draws the header with the target, its IP address, the sampled time range and the latency key.
        //
        protected virtual void OrderStub(ICanvas canvas, Size size)
        {
            // Every label and value is measured before anything is drawn, so the labels can be
            // right-aligned against one shared column.
            var TargetLabel = LocalizationResources.Strings.ScreenShotHeaderTargetLabel;
            var TargetLabelSize = canvas.MeasureText(TargetLabel, TitleFont);
            var IPLabel = LocalizationResources.Strings.ScreenShotHeaderIPLabel;
            var IPLabelSize = canvas.MeasureText(IPLabel, TitleFont);
            var SamplesLabel = LocalizationResources.Strings.ScreenShotHeaderSamplesTimed;
            var SamplesLabelSize = canvas.MeasureText(SamplesLabel, TitleFont);

            var FinalTarget = mTraceResults.GetTargetHost().PreferredName;
            var FinalTargetSize = canvas.MeasureText(FinalTarget, MediumFont);
            var FinalTargetIP = mTraceResults.GetTargetHost().IPAddress.ToString();
            var IPSize = canvas.MeasureText(FinalTargetIP, MediumFont);

            string FromTimeLabel = string.Format(MenuItemInfo.JoinDisk(1711), mTraceResults.GraphTemporals.FocusLeftTime.ToLocalTime().ToString(MenuItemInfo.JoinDisk(1730)),
                mTraceResults.GraphTemporals.FocusRightTime.ToLocalTime().ToString(MenuItemInfo.JoinDisk(1730)));

            var date = canvas.MeasureText(FromTimeLabel, TitleFont);

            // vSpace is half the target label's height. It is the spacing between rows, between
            // labels and values, and from the right edge.
            var vSpace = TargetLabelSize.Size.Height / 2;

            // Labels are right-aligned to StartX, which sits past the wider of the target and
            // samples labels; each label's X is StartX minus that label's own width.
            var StartX = Math.Max(SamplesLabelSize.Width, TargetLabelSize.Width) + vSpace;
            var TargetX = StartX - TargetLabelSize.Width;
            // Rows stack downward: the target row sits one text height plus vSpace from the top,
            // the IP row vSpace below the target rect, and the samples row one text height plus
            // vSpace below the IP row.
            var TargetY = TargetLabelSize.Size.Height + vSpace;
            Rect TargetRect = new Rect(TargetX, TargetY, TargetLabelSize.Width, TargetLabelSize.Size.Height);
            canvas.DrawText(TargetLabel, TargetRect, TitleFont, NGraphics.TextAlignment.Left, null, ConditionSet._brush);
            var IPX = StartX - IPLabelSize.Width;
            var IPY = TargetRect.Bottom + vSpace;
            Rect IPRect = new Rect(IPX, IPY, IPLabelSize.Width, IPLabelSize.Size.Height);
            canvas.DrawText(IPLabel, IPRect, TitleFont, NGraphics.TextAlignment.Left, null, ConditionSet._brush);
            var SampleX = StartX - SamplesLabelSize.Width;
            var SampleY = IPRect.Y + TargetLabelSize.Size.Height + vSpace;
            Rect SampleRect = new Rect(SampleX, SampleY, SamplesLabelSize.Width, SamplesLabelSize.Size.Height);
            canvas.DrawText(SamplesLabel, SampleRect, TitleFont, NGraphics.TextAlignment.Left, null, ConditionSet._brush);

            // Values start vSpace to the right of the label column, each on the same Y as its
            // label.
            var TargetMargin = StartX + vSpace;
            var TargetDisplayRect = new Rect(TargetMargin, TargetRect.Y, FinalTargetSize.Width, FinalTargetSize.Size.Height);
            canvas.DrawText(FinalTarget, TargetDisplayRect, MediumFont, NGraphics.TextAlignment.Left, null, ConditionSet._brush);
            var IPDisplayRect = new Rect(TargetMargin, IPRect.Y, IPSize.Width, IPSize.Size.Height);
            canvas.DrawText(FinalTargetIP, IPDisplayRect, MediumFont, NGraphics.TextAlignment.Left, null, ConditionSet._brush);
            var TimeRect = new Rect(TargetMargin, SampleRect.Y, date.Width, date.Size.Height);
            canvas.DrawText(FromTimeLabel, TimeRect, TitleFont, NGraphics.TextAlignment.Left, null, ConditionSet._brush);

            // Both threshold texts use the same format string.
            var LatencyWarn = string.Format(MenuItemInfo.JoinDisk(1733), _DisplayConfig.LatencyLevelWarn);
            var LatencyWarnSize = canvas.MeasureText(LatencyWarn, TitleFont);
            var LatencyCritical = string.Format(MenuItemInfo.JoinDisk(1733), _DisplayConfig.LatencyLevelCritical);
            var LatencyCriticalSize = canvas.MeasureText(LatencyCritical, TitleFont);

            var LatencyKeyWidth = 70d;
            var LatencyKeyRectWidth = LatencyKeyWidth / 5;
            // The key is as wide as both threshold texts plus 70 pixels, and its bar is split into
            // three equal sections. With texts of 40 and 45 pixels, the key is 155 wide and each
            // section about 51.7.
            var LatencyKeyTotalWidth = LatencyWarnSize.Width + LatencyCriticalSize.Width + LatencyKeyWidth;
            var LatencyKeyRectHeight = 8d;
            var LatencyKeyHeight = LatencyKeyRectHeight + LatencyWarnSize.Size.Height + vSpace;
            // The key is right-aligned with a vSpace margin and centred vertically within the
            // header height from Allocate.
            var LatencyKeyX = size.Width - LatencyKeyTotalWidth - vSpace;
            var LatencyKeyY = Allocate() / 2 - LatencyKeyHeight / 2;
            // The warn text starts two fifths of 70 (28 pixels) into the key. The critical text
            // starts one fifth (14 pixels) after the end of the warn text.
            var LatencyWarnTextPoint = new Point(LatencyKeyX + LatencyKeyRectWidth * 2, LatencyKeyY + LatencyWarnSize.Size.Height);
            CanvasEx.DrawText(canvas, LatencyWarn, LatencyWarnTextPoint, TitleFont, new NGraphics.SolidBrush(NGraphics.Colors.Black));

            var LatencyCriticalTextPoint = new Point(LatencyWarnTextPoint.X + LatencyWarnSize.Width + LatencyKeyRectWidth, LatencyKeyY + LatencyWarnSize.Size.Height);
            CanvasEx.DrawText(canvas, LatencyCritical, LatencyCriticalTextPoint, TitleFont, new NGraphics.SolidBrush(NGraphics.Colors.Black));

            // The bar sits at the bottom of the key, below the text line.
            var LatencyKeyRectY = LatencyKeyY + LatencyKeyHeight - LatencyKeyRectHeight;
            var LatencyKeyRectSectionWidth = LatencyKeyTotalWidth / 3;

            // The three section colours are the same three keys ShowPciture uses for hop markers:
            // below warn, below critical, and at or above critical.
            var LatencyKeyRect = new Rect(LatencyKeyX, LatencyKeyRectY, LatencyKeyRectSectionWidth, LatencyKeyRectHeight);
            CanvasEx.FillRectangle(canvas, LatencyKeyRect, DockingPaneDictionary.JoinDisk(AddinSerializer.propStoreLength));
            var LatencyWarnKeyRect = new Rect(LatencyKeyX + LatencyKeyRectSectionWidth, LatencyKeyRectY, LatencyKeyRectSectionWidth, LatencyKeyRectHeight);
            CanvasEx.FillRectangle(canvas, LatencyWarnKeyRect, DockingPaneDictionary.JoinDisk(AddinSerializer.activeData));
            var LatencyCriticalKeyRect = new Rect(LatencyKeyX + LatencyKeyRectSectionWidth * 2, LatencyKeyRectY, LatencyKeyRectSectionWidth, LatencyKeyRectHeight);
            CanvasEx.FillRectangle(canvas, LatencyCriticalKeyRect, DockingPaneDictionary.JoinDisk(AddinSerializer.firstContainer));
        }

        //
        // Height of the footer below the graphs.
        //
        protected virtual double SelectDockingPane()
        {
            // InsertEmulator reserves a strip of this height at the very bottom of the image and
            // passes it to UpdateFunction.
            return 22;
        }

        //
        // Draws the footer with the product edition.
        //
        protected virtual void UpdateFunction(ICanvas canvas, Size size)
        {
            // The separator sits at half a pixel so the 1-pixel line lands on a single pixel row.
            CanvasEx.DrawLine(canvas, 0, 0.5, size.Width, 0.5, NGraphics.Colors.LightGray, 1);

            var edition = String.Empty;

            // A missing manager counts as Unknown. Unknown, and any mode other than the three
            // tested below, leave the edition empty.
            var aMode = _EntitlementManager?.EffectiveMode ?? Seldevel.Licensing.LicenseStatusMode.Unknown;
            if (aMode == Seldevel.Licensing.LicenseStatusMode.Free)
            {
                edition = LocalizationResources.Strings.EditionNameFree;
            }
            else if (aMode == Seldevel.Licensing.LicenseStatusMode.Standard)
            {
                edition = LocalizationResources.Strings.EditionNameStandard;
            }
            else if (aMode == Seldevel.Licensing.LicenseStatusMode.Professional)
            {
                edition = LocalizationResources.Strings.EditionNamePro;
            }

            // The localized format combines FormFactory.JoinDisk with the edition name.
            var text = string.Format(LocalizationResources.Strings.ScreenShotFooterText, FormFactory.JoinDisk.ToString(), edition);

            var f = TitleFont;
            var TextSize = canvas.MeasureText(text, f);

            // The text is centred horizontally. Vertically, the rect Y is one third of the spare
            // height plus the text height: a 22-pixel strip with 15-pixel text gives 7/3 + 15,
            // about 17.3.
            var LeftPos = (size.Width - TextSize.Width) / 2;
            var BottomPos = (size.Height - TextSize.Size.Height) / 3.0;
            var lb = new Rect(LeftPos, BottomPos + TextSize.Size.Height, TextSize.Width, TextSize.Size.Height);
            canvas.DrawText(text, lb, TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(NGraphics.Colors.Black));
        }

        //
        // Draws the graph background with the warning and critical latency areas.
        //
        protected virtual void ViewBookmark(MethodQueue node, ICanvas canvas, Size size, Size graphSize, float maxLatency)
        {
            // The whole hop area is filled with the background first, then the graph area is
            // painted in flipped coordinates.
            canvas.SaveState();

            CanvasEx.FillRectangle(canvas, 0, 0, size.Width, size.Height, DockingPaneDictionary.JoinDisk(AddinSerializer.activeContainer));
            // After these three transforms, a local point (x, y) maps to (activeData + w - x,
            // propStoreLength + h - y). CleanStub gives the top and bottom margins the same value,
            // so local y 0 is the graph's bottom edge and each band grows upward from it.
            CanvasEx.Translate(canvas, _Converter.activeData, _Converter.propStoreLength);
            CanvasEx.Scale(canvas, -1, -1);
            CanvasEx.Translate(canvas, -graphSize.Width, -graphSize.Height);
            // The graph gets one colour first. The critical band and then the warn band are
            // painted over it, each threshold / maxLatency of the height, capped at the full
            // height. With critical 200, maxLatency 400 and height 100, the critical band is 50
            // pixels high; the warn band is painted last, so it stays visible beneath it.
            CanvasEx.FillRectangle(canvas, 0, 0, graphSize.Width, graphSize.Height, DockingPaneDictionary.JoinDisk(AddinSerializer.sessionList));

            // Critical Height
            CanvasEx.FillRectangle(canvas, 0, 0, graphSize.Width, Math.Min(graphSize.Height, _DisplayConfig.LatencyLevelCritical / maxLatency * graphSize.Height), DockingPaneDictionary.JoinDisk(AddinSerializer.windowList));

            // Warn Height
            CanvasEx.FillRectangle(canvas, 0, 0, graphSize.Width, Math.Min(graphSize.Height, _DisplayConfig.LatencyLevelWarn / maxLatency * graphSize.Height), DockingPaneDictionary.JoinDisk(AddinSerializer.nextSession));
            canvas.RestoreState();
        }

        //
        // Draws the dashed latency grid lines with their labels.
        //
        protected virtual void OpenStub(MethodQueue node, ICanvas canvas, Size size, Size graphSize, double lineWidth, double pixelCount)
        {
            canvas.SaveState();

            // Moves the origin to the graph's top-left corner, inside the margins.
            CanvasEx.Translate(canvas, _Converter.activeData, _Converter.sessionCache);

            // A zero view period is replaced by ten minutes on the node itself, so the change
            // lasts beyond this call and ticks per pixel are computed from a non-zero period.
            if (node.ViewPeriod.Ticks == 0)
            {
                node.ViewPeriod = TimeSpan.FromMinutes(10);
            }

            // Ticks per pixel across the graph width, truncated to a whole number.
            var PixelPerStep = (long)(node.ViewPeriod.Ticks / graphSize.Width);

            var LeftMargin = -1 * pixelCount;

            // XPos is the time since OldestPossibleTime expressed in pixels and shifted by
            // -pixelCount. It is then reduced modulo 7 and subtracted from 7 to become the dash
            // offset, so the dash pattern moves as the view scrolls. For example, 23 gives 23 % 7
            // = 2 and an offset of 5.
            var XPos = LeftMargin + Math.Floor((double)((Utils.PluginListConfigToken.RemoveAspect(node.ViewRightTime, PixelPerStep) - node.OldestPossibleTime).Ticks / PixelPerStep));
            XPos %= 7.0;
            XPos = 7.0 - XPos;
            List<PathOp> AlternatingDayList = new List<PathOp>();
            // FreeServer's result supplies the Y of each grid line in LatencyHeights and the step
            // value in LatencyIncrement. Each line is labelled with (i + 1) times that step.
            var h = node.FreeServer(_DisplayConfig, graphSize.Height);
            var _LastY = double.NaN;
            var brush = new SolidBrush(NGraphics.Color.FromHSB(0, 0, 0.03f, 0.17f));
            for (int i = 0; i < h.LatencyHeights.Count; i++)
            {
                var y = h.LatencyHeights[i];
                RemoveAspect(AlternatingDayList, new Point(0, y), new Point(graphSize.Width, y), DashLength, XPos);
                var Label = ActionLayout.JoinDisk((i + 1) * h.LatencyIncrement, MenuItemInfo.JoinDisk(1744));
                // Each label is drawn 5 pixels from the left, just below its grid line.
                _LastY = h.LatencyHeights[i] + 2;
                var textSize = canvas.MeasureText(Label, TitleFont);
                canvas.DrawText(Label, new Rect(5, _LastY + textSize.Size.Height, textSize.Width, textSize.Size.Height), TitleFont, NGraphics.TextAlignment.Left, null, brush);
            }

            // All grid dashes go into a single path drawn with the given line width.
            canvas.DrawPath(AlternatingDayList, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.versionID), lineWidth), ConditionSet._brush);

            canvas.RestoreState();
        }

        //
        // This draws the red and blue graphs, with the packet loss and not participating lines.
        //
        protected virtual void LoadSolution(MethodQueue node,
            ICanvas canvas, Size size, Size graphSize, double lineWidth, double pixelCount, AspectOptions[] buckets, float maxLatency)
        {
            canvas.SaveState();

            // The origin goes to the graph's top-left corner. After the flip and shift, y 0 is the
            // graph bottom with values growing upward, and x moves right by pixelCount + 1.
            CanvasEx.Translate(canvas, _Converter.activeData, _Converter.sessionCache);
            CanvasEx.Scale(canvas, 1, -1);
            CanvasEx.Translate(canvas, pixelCount + 1, -graphSize.Height);

            // Setup horizontal (Time based) axis between 2 points.
            List<PathOp> _TickLinePoints = new List<PathOp>();
            List<PathOp> _BluePath = new List<PathOp>();
            List<PathOp> _RedPath = new List<PathOp>();

            // Each bucket is one pixel column, and x equals BucketNumber because PixelScale is 1.
            // Null buckets, buckets without IsSolution, and buckets whose AverageLatency equals
            // MenuFactory.sessionCache are skipped.
            foreach (var j in buckets)
            {
                if ((j != null) && (j.IsSolution))
                {
                    if (j.AverageLatency != MenuFactory.sessionCache)
                    {
                        double x = j.BucketNumber / PixelScale;
                        // A not-participating bucket gets a tick across the full graph height.
                        if (j.HasNotParticipating)
                        {
                            _TickLinePoints.Add(new MoveTo(x, 0.0f));
                            _TickLinePoints.Add(new LineTo(x, graphSize.Height));
                        }
                        if (j.AverageLatency >= 0)
                        {
                            // The average becomes a 2-pixel stroke from averageY up to averageY +
                            // 2, scaled against height minus 2 so the stroke fits under the top.
                            // With average 50, maxLatency 100 and height 102 the stroke runs from
                            // 50 to 52.
                            var averageY = Math.Round(j.AverageLatency / maxLatency * (graphSize.Height - 2));
                            var averageEnd = averageY + 2;
                            // When a connector value is present, the stroke starts at the
                            // connector's height instead, so it spans from the connector to the
                            // average.
                            if (!float.IsNaN(j.AverageLatencyConnector))
                            {
                                averageY = Math.Round(j.AverageLatencyConnector / maxLatency * (graphSize.Height - 2));
                            }
                            // A stroke whose end would pass the graph top is left out.
                            if (averageEnd <= graphSize.Height)
                            {
                                _BluePath.Add(new MoveTo(x, averageY));
                                _BluePath.Add(new LineTo(x, averageEnd));
                            }
                        }

                        if (j.HasLostPackets)
                        {
                            // Loss is scaled so that LostPacketPc fills the full height: a loss of
                            // 5 with LostPacketPc 10 and height 100 gives 50. The value is 0 when
                            // packet-loss graphing is off or LostPacketPc is not positive, which
                            // leaves a zero-length line.
                            var lostPackets = (_DisplayConfig.GraphPacketLoss && _DisplayConfig.LostPacketPc > 0)
                                ? Math.Min(j.LostPacketPc / (double)_DisplayConfig.LostPacketPc * graphSize.Height, graphSize.Height) : 0;
                            _RedPath.Add(new MoveTo(x, 0));
                            _RedPath.Add(new LineTo(x, lostPackets));
                        }
                    }
                }
            }

            // The drawing order puts the blue average strokes over the red loss lines, and both
            // over the ticks.
            canvas.DrawPath(_TickLinePoints, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.colorEnabled), lineWidth), ConditionSet._brush);
            canvas.DrawPath(_RedPath, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.cancelLength), lineWidth), ConditionSet._brush);
            canvas.DrawPath(_BluePath, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.rootVariable), lineWidth), ConditionSet._brush);

            canvas.RestoreState();
        }

        //
        // Draws a triangle marker on the time axis for each comment.
        //
        void PrintOutline(MethodQueue node, ICanvas canvas, Size size)
        {
            canvas.SaveState();

            // Moves the origin to the top of the bottom axis strip, on the graph's left edge.
            CanvasEx.Translate(canvas, _Converter.activeData, size.Height - _Converter.propStoreLength);
            var comments = node.ExtractAssembly(false);
            foreach (var args in comments)
            {
                // JoinToolbox turns the comment date into an x offset. Each marker is a triangle
                // with its point on the axis line and a 12-pixel base 12 pixels below it.
                var xOffsetValue = node.JoinToolbox(args.Date);
                // Draw Triangle
                var list = new List<PathOp>();
                list.Add(new MoveTo(xOffsetValue, 0));
                list.Add(new LineTo(xOffsetValue - 6, 12));
                list.Add(new LineTo(xOffsetValue + 6, 12));

                // Markers are filled only, with no outline, in translucent red.
                canvas.DrawPath(list, null, new NGraphics.SolidBrush(new NGraphics.Color(1, 0, 0, 0.6f)));
            }
            canvas.RestoreState();
        }

        //
        // Draws the ticks and labels of the time axis.
        //
        protected virtual void GenerateAction(MethodQueue node, ICanvas canvas, Size size, Size graphSize)
        {
            canvas.SaveState();

            // Moves the origin to the top of the time-axis strip below the graph.
            CanvasEx.Translate(canvas, _Converter.activeData, size.Height - _Converter.propStoreLength);
            //
            // Get the collector time axis so we can label it.
            //

            var XAxisLabels = node.TickMarks.UpdateFunction((aLabel) => { return JoinDisk(canvas, TitleFont, aLabel); }, (int)graphSize.Width);
            // With no labels, the saved state is restored before the early return, which keeps
            // SaveState and RestoreState balanced.
            if (XAxisLabels.Length == 0)
            {
                canvas.RestoreState();
                return;
            }

            List<PathOp> _AxisTicks = new List<PathOp>();

            var FirstWidth = canvas.MeasureText(XAxisLabels[0].Label, TitleFont);

            var fontHeight = FirstWidth.Size.Height;

            // The gap above the labels is one third of the space left in the strip around one text
            // line; a 20-pixel strip with 16-pixel text gives 4/3.
            var LabelMargin = (_Converter.propStoreLength - fontHeight) / 3;

            var Part = new SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.queryInstance));

            foreach (var i in XAxisLabels)
            {
                // Each tick is 5 pixels long and sits at the label's X plus MarkOffset, while the
                // label text itself starts at X.
                var labelX = i.X + i.MarkOffset;
                _AxisTicks.Add(new MoveTo(labelX, 0));
                _AxisTicks.Add(new LineTo(labelX, 5));
                // Draw label a little lower in the frame.
                canvas.DrawText(i.Label, new Rect(i.X, fontHeight + LabelMargin, i.Width, fontHeight),
                    TitleFont, NGraphics.TextAlignment.Left, null, Part);
            }

            canvas.DrawPath(_AxisTicks, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.query), 1), ConditionSet._brush);
            canvas.RestoreState();
        }

        //
        // This draws the frame around the graph, on the left and right sides.
        //
        protected virtual void ReplaceControl(MethodQueue node, ICanvas canvas, Size size)
        {
            canvas.SaveState();

            // The left and right margins are repainted in the background colour, covering anything
            // earlier steps drew past the graph's sides. This is why the method runs after the
            // graph, selection, markers and axis have been drawn.
            CanvasEx.FillRectangle(canvas, 0, 0, _Converter.activeData, size.Height, DockingPaneDictionary.JoinDisk(AddinSerializer.activeContainer));
            CanvasEx.FillRectangle(canvas, size.Width - _Converter.firstContainer, 0, _Converter.firstContainer, size.Height, DockingPaneDictionary.JoinDisk(AddinSerializer.activeContainer));
            CanvasEx.DrawLine(canvas, 0.5, 0.5, size.Width, 0.5, NGraphics.Colors.LightGray, 1);

            // The half-pixel shift keeps the 1-pixel frame lines on whole pixels.
            CanvasEx.Translate(canvas, 0.5, 0.5);

            List<PathOp> _AxisTicks = new List<PathOp>();

            // The frame has a left edge running from the top margin to halfway into the bottom
            // strip. The bottom edge runs from half the left margin to the graph's right side and
            // ends with a short drop into the bottom strip.
            _AxisTicks.Add(new MoveTo(_Converter.activeData, _Converter.sessionCache));
            _AxisTicks.Add(new LineTo(_Converter.activeData, size.Height - _Converter.propStoreLength * 0.5));

            _AxisTicks.Add(new MoveTo(_Converter.activeData * 0.5, size.Height - _Converter.propStoreLength));
            _AxisTicks.Add(new LineTo(size.Width - _Converter.firstContainer, size.Height - _Converter.propStoreLength));
            _AxisTicks.Add(new LineTo(size.Width - _Converter.firstContainer, size.Height - _Converter.propStoreLength * 0.5));

            canvas.DrawPath(_AxisTicks, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.fontCount), 1), ConditionSet._brush);

            canvas.RestoreState();
        }

        //
        // Generates graph labels for the latency axis along the left and the packet loss on the right.
        //
        protected virtual void OpenStore(MethodQueue node, ICanvas canvas, Size size, float maxLatency)
        {
            canvas.SaveState();

            // Hops past 0 get the hop label and number appended. The host name is drawn at the top
            // left and the time label right-aligned at the top, and SaveSelection makes both start
            // on whole pixels.
            var tn = node.Host.FullDisplayName;
            if (node.HopNumber > 0)
            {
                tn += MenuItemInfo.JoinDisk(1708) + LocalizationResources.Strings.TimeGraphHopLabel + MenuItemInfo.JoinDisk(1708) + node.HopNumber;
            }

            var aHost = tn;
            var aHostSize = canvas.MeasureText(aHost, TitleFont);
            Rect aHostRect = new Rect(2, _Converter.sessionCache - 2, aHostSize.Width, aHostSize.Size.Height);
            SaveSelection(ref aHostRect);
            canvas.DrawText(aHost, aHostRect, TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.generatorHandle)));

            // Date/time rendering.
            var aTimeLabel = node.GraphTimeLabel;
            var aTimeSize = canvas.MeasureText(aTimeLabel, TitleFont);
            Rect aTimeRect = new Rect(size.Width - aTimeSize.Width - 2, _Converter.sessionCache - 2, aTimeSize.Width, aTimeSize.Size.Height);
            SaveSelection(ref aTimeRect);
            canvas.DrawText(aTimeLabel, aTimeRect, TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.generatorHandle)));

            // Top label of the latency axis.
            var Label = Math.Ceiling(maxLatency).ToString();
            // The top of the latency scale is maxLatency rounded up, right-aligned 2 pixels left
            // of the graph.
            var latencyTop = canvas.MeasureText(Label, TitleFont);
            var lcX = Math.Round(_Converter.activeData - latencyTop.Width - 2.0f);
            var latPoint = new Point(lcX, Math.Round(_Converter.sessionCache + latencyTop.Size.Height + 2));
            CanvasEx.DrawText(canvas, Label, latPoint, TitleFont, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.generatorHandle)));

            // Bottom label of the latency axis.
            var bottomLabel = MenuItemInfo.JoinDisk(1751);
            var sampleBottom = canvas.MeasureText(bottomLabel, TitleFont);
            // The bottom label follows the same right-aligned X rule and sits just above the
            // bottom strip.
            var botPoint = new Point(Math.Round(_Converter.activeData - sampleBottom.Width - 2.0f), Math.Round(size.Height - _Converter.propStoreLength - 2));
            CanvasEx.DrawText(canvas, bottomLabel, botPoint, TitleFont, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.generatorHandle)));

            // Top label of the packet loss axis.
            var packetLossTop = string.Empty;
            // Without packet-loss graphing this label is empty, but it is still measured, so its
            // height still decides plPoint.
            if (_DisplayConfig.GraphPacketLoss)
            {
                packetLossTop = _DisplayConfig.LostPacketPc.ToString();
            }
            var packetLossTopSize = canvas.MeasureText(packetLossTop, TitleFont);
            var plPoint = new Point(Math.Round(size.Width - _Converter.firstContainer + 2.0f), Math.Round(_Converter.sessionCache + packetLossTopSize.Size.Height + 2));
            CanvasEx.DrawText(canvas, packetLossTop, plPoint, TitleFont, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.caption)));

            //
            // Latency Y Axis Label, shortened or left out when it doesn't fit between the axis labels.
            //
            canvas.SaveState();

            var LatencyLabel = LocalizationResources.Strings.TimeGraphLatencyAxisLabel;
            var LatencyLabelSize = canvas.MeasureText(LatencyLabel, TitleFont);
            // Room between the top and bottom scale labels. The full label is tried first, then
            // the short one, and nothing is drawn if neither fits.
            var LatencyAxisHeight = botPoint.Y - latPoint.Y - latencyTop.Size.Height - 2.0f;

            if (LatencyLabelSize.Width > LatencyAxisHeight)
            {
                LatencyLabel = LocalizationResources.Strings.TimeGraphLatencyAxisLabelShort;
                LatencyLabelSize = canvas.MeasureText(LatencyLabel, TitleFont);
                if (LatencyLabelSize.Width > LatencyAxisHeight)
                {
                    LatencyLabel = string.Empty;
                }
            }

            var xCenter = Math.Round(_Converter.activeData - 2.0f);
            // Rotated by -90, the text runs upward from its start point, so the start is placed
            // half the label width below the centre of the free span. With latPoint.Y 40, a span
            // of 100 and a 60-pixel label, the start is round(40 + 51 + 30) = 121.
            var yCenter = Math.Round(latPoint.Y + (LatencyAxisHeight + 2.0f) / 2.0f + LatencyLabelSize.Width / 2.0f);

            CanvasEx.Translate(canvas, xCenter, yCenter);
            CanvasEx.Rotate(canvas, -90.0f);

            CanvasEx.DrawText(canvas, LatencyLabel, new Point(0, 0), TitleFont, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.messageToken)));

            canvas.RestoreState();

            //
            // Draw packet loss axis label
            //
            if (_DisplayConfig.GraphPacketLoss)
            {
                canvas.SaveState();

                // Find out available height between the packet loss top label and the bottom frame.
                var availableHeight = size.Height - plPoint.Y - _Converter.propStoreLength - packetLossTopSize.Size.Height;

                // The same full, short or empty fallback applies, measured against the space below
                // the packet loss top label.
                var rightPL = LocalizationResources.Strings.TimeGraphPacketLossLabel;
                var plSize = canvas.MeasureText(rightPL, TitleFont);
                if (plSize.Width > availableHeight)
                {
                    rightPL = LocalizationResources.Strings.TimeGraphPacketLossLabelShort;
                    plSize = canvas.MeasureText(rightPL, TitleFont);
                    if (plSize.Width > availableHeight)
                    {
                        rightPL = string.Empty;
                    }
                }

                CanvasEx.Translate(canvas, Math.Round(size.Width - _Converter.firstContainer + 2.0f), Math.Round(latPoint.Y + (LatencyAxisHeight + 2.0f) / 2.0f - LatencyLabelSize.Width / 2.0f));
                // Rotated by +90, the text runs downward from its start point.
                CanvasEx.Rotate(canvas, 90.0f);

                CanvasEx.DrawText(canvas, rightPL, new Point(0, 0), TitleFont, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.fontCollection)));
                canvas.RestoreState();
            }
            // Matches the SaveState at the start of the method; the inner pairs only undo the
            // rotations.
            canvas.RestoreState();
        }

        //
        // Selection Rendering
        //
        protected virtual void SaveSolution(MethodQueue node, ICanvas canvas, Size size)
        {
            // The selection is shown only in the Custom interaction mode.
            if (node.GraphTemporals.InteractionMode != ConditionManager.PackageConverter.Custom)
            {
                return;
            }

            // Each edge is turned into a fraction of ViewPeriod, measured back from ViewRightTime,
            // and that fraction is measured back from the right side. For a 600-pixel width, a
            // 10-minute view and a focus start 4 minutes before the right edge, the fraction is
            // 0.4 and x = 360.
            var LeftPercent = (node.ViewRightTime - node.GraphTemporals.FocusLeftTime).Ticks / (double)node.ViewPeriod.Ticks;
            var LeftRect = Math.Round(size.Width - size.Width * LeftPercent);

            var rightPercent = (node.ViewRightTime - node.GraphTemporals.FocusRightTime).Ticks / (double)node.ViewPeriod.Ticks;
            var rightRect = Math.Round(size.Width - size.Width * rightPercent);

            // Translucent strips mark the selection in the top margin and in the bottom strip,
            // widened by one pixel on the left.
            var selectionRect = new Rect(LeftRect, 0, rightRect - LeftRect, size.Height);

            //
            // Draw Rects..
            //
            CanvasEx.DrawRectangle(canvas, LeftRect - 1, 0, selectionRect.Width + 1, _Converter.sessionCache, null, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(ActivatorDictionary.JoinToolbox(MenuItemInfo.JoinDisk(1754), 0.22f))));
            CanvasEx.DrawRectangle(canvas, LeftRect - 1, size.Height - _Converter.propStoreLength, selectionRect.Width + 1, _Converter.sessionCache, null, new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(ActivatorDictionary.JoinToolbox(MenuItemInfo.JoinDisk(1754), 0.22f))));

            // Don't add our highlights above the axis.
            List<PathOp> _AxisTicks = new List<PathOp>();
            // Dashed edges run from the top margin to the top of the bottom strip, set half a
            // pixel inward on each side. RemoveAspect steps along Y here because the two points
            // share X.
            var StartY = _Converter.sessionCache;
            RemoveAspect(_AxisTicks, new Point(LeftRect + 0.5, StartY), new Point(LeftRect + 0.5, size.Height - _Converter.propStoreLength), 5, 0);
            RemoveAspect(_AxisTicks, new Point(rightRect - 0.5, StartY), new Point(rightRect - 0.5, size.Height - _Converter.propStoreLength), 5, 0);
            canvas.DrawPath(_AxisTicks, new Pen(DockingPaneDictionary.JoinDisk(ActivatorDictionary.JoinToolbox(MenuItemInfo.JoinDisk(1754), 0.3f)), 2), ConditionSet._brush);
        }

        //
        // Calculates the graph margins from the label sizes.
        //
        public void CleanStub(NGraphics.ICanvas canvas)
        {
            // Top and bottom margins are 1.25 text heights rounded up, so a 15-pixel line gives
            // 19. Left and right margins fit the width of a fixed string plus 6 and 2 pixels. This
            // replaces the constructor's 20-pixel defaults.
            _Converter.sessionCache = Math.Ceiling(canvas.MeasureText(MenuItemInfo.JoinDisk(1767), TitleFont).Size.Height * 1.25);
            _Converter.activeData = Math.Ceiling(canvas.MeasureText(MenuItemInfo.JoinDisk(1776), TitleFont).Width + 6);
            _Converter.propStoreLength = Math.Ceiling(canvas.MeasureText(MenuItemInfo.JoinDisk(1767), TitleFont).Size.Height * 1.25);
            _Converter.firstContainer = Math.Ceiling(canvas.MeasureText(MenuItemInfo.JoinDisk(1785), TitleFont).Width + 2);
        }

        //
        // Draws the time graph of one hop based on the current zooming and scrolling limits.
        //
        public void DisconnectComponent(MethodQueue node, ICanvas canvas, Size size)
        {
            // Margins come first because GraphSize and every drawing step below read them.
            CleanStub(canvas);

            // The graph area is the section minus all four margins, never smaller than 1 by 1.
            var GraphSize = new Size(Math.Max(1, size.Width - _Converter.activeData - _Converter.firstContainer),
                Math.Max(1, size.Height - _Converter.sessionCache - _Converter.propStoreLength));

            var aPointCount = node.PlotPointCount;
            // PlotPointCount is set to one point per graph pixel while this hop is drawn and
            // restored at the end.
            node.PlotPointCount = (int)Math.Round(GraphSize.Width);

            var CoordinateOffset = 1d;
            // pixelCount is the time between ViewRightTime and its value after
            // Utils.PluginListConfigToken.RemoveAspect, counted in plot points and floored: 2.5
            // gives 2 and -2.5 gives -3. It shifts both the line graph and the phase of the grid
            // dashes.
            var CoordinateOffsetTime = Utils.PluginListConfigToken.RemoveAspect(node.ViewRightTime, node.TicksPerPoint) - node.ViewRightTime;
            var pixelCount = CoordinateOffsetTime.Ticks / (double)node.TicksPerPoint / PixelScale; // float division
            pixelCount *= PixelAccuracy;
            pixelCount = Math.Floor(pixelCount);
            pixelCount /= PixelAccuracy;

            // Buckets and the latency maximum are read once and passed to each drawing step, so
            // the bands, the line graph and the labels share one scale.
            var _SpanBuckets = node.OpenPlugin();
            var _MaxLatency = node.CleanXmlFile();

            // Make sure the latency stats are current.
            node.DeployBitmap(true);
            #region Area Graph

            // Order matters because each step paints over the earlier ones. The margin masks come
            // just before the labels so the labels stay visible.
            ViewBookmark(node, canvas, size, GraphSize, _MaxLatency);

            #endregion

            #region Grid Lines
            OpenStub(node, canvas, size, GraphSize, CoordinateOffset, pixelCount);
            #endregion


            #region Line Graph
            LoadSolution(node, canvas, size, GraphSize, CoordinateOffset, pixelCount, _SpanBuckets, _MaxLatency);
            #endregion

            SaveSolution(node, canvas, size);

            PrintOutline(node, canvas, size);

            GenerateAction(node, canvas, size, GraphSize);

            // Draw over sections not graphed.
            ReplaceControl(node, canvas, size);

            OpenStore(node, canvas, size, _MaxLatency);

            // Restores the plot point count the node had before this hop was drawn.
            node.PlotPointCount = aPointCount;
        }

        protected virtual double UpdateOptions()
        {
            // Row height for the results table, used by the header row, every result row and the
            // summary row.
            return 22;
        }

        /// <summary>
        /// Header row: a white fill, light lines along the top and bottom edges, and a separator at
        /// each column's left edge starting from 0. No line is drawn after the last column.
        /// </summary>
        protected virtual void ClearMenuItem(ICanvas canvas, Size size, IEnumerable<ViewLayout> columns)
        {
            CanvasEx.DrawRectangle(canvas, new Rect(size), null, new NGraphics.SolidBrush(NGraphics.Colors.White));
            var _TickLinePoints = new List<PathOp>();
            _TickLinePoints.Add(new MoveTo(0, 0.5));
            _TickLinePoints.Add(new LineTo(size.Width, 0.5));
            _TickLinePoints.Add(new MoveTo(0, size.Height - 0.5));
            _TickLinePoints.Add(new LineTo(size.Width, size.Height - 0.5));


            double LastX = 0.0;
            foreach (var i in columns)
            {
                _TickLinePoints.Add(new MoveTo(LastX, 2));
                _TickLinePoints.Add(new LineTo(LastX, size.Height - 2));
                LastX += i.DisplayState.Width;
            }

            canvas.DrawPath(_TickLinePoints, new Pen(NGraphics.Colors.LightGray, 1), ConditionSet._brush);
        }

        /// <summary>
        /// Each result row is filled white, and only the last row also gets a line just below its
        /// bottom edge.
        /// </summary>
        protected virtual void DeleteCommand(ICanvas canvas, Size size, int rowIndex, int rowCount)
        {
            CanvasEx.DrawRectangle(canvas, new Rect(size), null, new NGraphics.SolidBrush(NGraphics.Colors.White));

            if (rowIndex == rowCount - 1)
            {
                CanvasEx.DrawLine(canvas, 0, size.Height + 0.5, size.Width, size.Height + 0.5, NGraphics.Colors.LightGray, 1);
            }
        }

        //
        // Draws the header of one column: its caption, or for the chart column the latency axis
        // (0 to maxLatency in quarters, placed as ReplaceVector places the latencies).
        protected virtual void JoinToolbox(ICanvas canvas, Size size, ViewLayout column, float maxLatency)
        {
            // Text height comes from one fixed string rather than each caption, so every column
            // header shares the same baseline.
            var fontSize = canvas.MeasureText(MenuItemInfo.JoinDisk(1792), TitleFont).Size;
            var textHeight = fontSize.Height;
            var textVerticalPos = textHeight + (size.Height - textHeight) / 3;

            // A null from ContextContext.JoinDisk marks a plain column, which is drawn as its
            // caption. Any other column is the chart column and gets the latency scale;
            // ShowPciture uses the same test.
            if (ContextContext.JoinDisk(column.Definition) == null)
            {
                // The caption falls back to Name, then to an empty string.
                var caption = column.Definition.Caption ?? column.Definition.Name ?? string.Empty;
                var textSize = canvas.MeasureText(caption, TitleFont).Size;
                double textHorizontalPos;
                // FunctionList.propStoreLength aligns left and firstContainer aligns right, each
                // with half a text height of padding; any other value centres the text.
                if (column.Definition.Align == FunctionList.propStoreLength)
                {
                    textHorizontalPos = textHeight / 2;
                }
                else if (column.Definition.Align == FunctionList.firstContainer)
                {
                    textHorizontalPos = size.Width - textSize.Width - textHeight / 2;
                }
                else
                {
                    textHorizontalPos = (size.Width - textSize.Width) / 2;
                }
                canvas.DrawText(caption, new Rect(textHorizontalPos, textVerticalPos, size.Width, size.Height),
                    TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(NGraphics.Colors.Black));
                return;
            }

            // The axis is inset by the radius ReplaceVector uses for its average circles, so the
            // ticks line up with plotted values. With height 22 and width 300, the radius is 4.4,
            // the axis starts at 4 and spans 291.2, and the middle tick lands at 149.5.
            var circleRadius = size.Height * 0.4f / 2;
            var axisLeft = Math.Round(circleRadius);
            var axisWidth = size.Width - circleRadius * 2;
            var ticks = new List<PathOp>();
            const int TickCount = 4;
            for (int i = 0; i <= TickCount; i++)
            {
                var x = Math.Round(axisLeft + axisWidth * i / TickCount) - 0.5;
                ticks.Add(new MoveTo(x, size.Height - 4));
                ticks.Add(new LineTo(x, size.Height));

                // The last tick takes its label from MenuFactory.LoadSolution; the others show the
                // value rounded to three decimals.
                var label = i == TickCount
                    ? MenuFactory.LoadSolution(maxLatency)
                    : Math.Round(maxLatency * i / TickCount, 3).ToString();
                var labelWidth = canvas.MeasureText(label, TitleFont).Width;
                // Each label is centred on its tick but clamped to stay inside the column.
                var labelX = Math.Min(Math.Max(x - labelWidth / 2, 0), size.Width - labelWidth);
                canvas.DrawText(label, new Rect(labelX, textVerticalPos - 2, labelWidth, textHeight),
                    TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(NGraphics.Colors.Black));
            }
            canvas.DrawPath(ticks, new Pen(NGraphics.Colors.LightGray, 1), ConditionSet._brush);
        }

        //
        // Draws the text of one table cell.
        protected virtual void CleanXmlFile(ICanvas canvas, Size size, TextFileEditor result, ViewLayout column)
        {
            // The cell text is the column definition applied to this row's result.
            var text = column.Definition.RemoveAspect(result);
            var TextAlignment = column.Definition.Align;
            var fontSize = canvas.MeasureText(MenuItemInfo.JoinDisk(1792), TitleFont).Size;
            var textHeight = fontSize.Height;
            var textSize = default(Size);
            ServerScope.JoinDisk(ref textSize);
            while (true)
            {
                // Only the column whose name matches MenuItemInfo.JoinDisk(1802) is trimmed. Its
                // text loses one character from the end at a time until it fits with one text
                // height of padding, or until it is empty. For other columns the loop stops on the
                // first pass.
                textSize = canvas.MeasureText(text, TitleFont).Size;
                if (!(SelectionContext.JoinDisk(column.Definition.Name, MenuItemInfo.JoinDisk(1802))
                    && (textSize.Width + textHeight > size.Width)))
                {
                    break;
                }

                if (!(text.Length > 0))
                {
                    break;
                }

                text = text.Substring(0, text.Length - 1);
            }

            // Vertical placement and alignment follow the same rules as the column headers.
            var textVerticalPos = textHeight + (size.Height - textHeight) / 3;
            double textHorizontalPos;
            if (TextAlignment == FunctionList.propStoreLength)
            {
                textHorizontalPos = textHeight / 2;
            }
            else if (TextAlignment == FunctionList.firstContainer)
            {
                textHorizontalPos = size.Width - textSize.Width - textHeight / 2;
            }
            else
            {
                textHorizontalPos = (size.Width - textSize.Width) / 2;
            }

            // Display the hop column text
            canvas.DrawText(text, new Rect(textHorizontalPos, textVerticalPos, size.Width, size.Height),
                TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(NGraphics.Colors.Black));
        }

        //
        // Draws the summary row below the last hop.
        protected virtual void IncreaseConfig(ICanvas canvas, Size size, TextFileEditor result, IEnumerable<ViewLayout> columns)
        {
            // The summary row uses the same background key as the image background.
            CanvasEx.FillRectangle(canvas, new Rect(size), new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.outputList)));

            var fontSize = canvas.MeasureText(MenuItemInfo.JoinDisk(1792), TitleFont).Size;
            var textHeight = fontSize.Height;

            var textVerticalPos = textHeight + (size.Height - textHeight) / 3;
            double textHorizontalPos = 0.0;
            // textHorizontalPos accumulates column widths, so each branch draws at its own
            // column's left edge.
            foreach (var i in columns)
            {
                if (i.Definition.Name.Equals(MenuItemInfo.JoinDisk(1802), StringComparison.OrdinalIgnoreCase))
                {
                    // This text is right-justified, with one text height of padding.
                    var endToEndText = LocalizationResources.Strings.TraceGraphRoundTrip;
                    var textSize = canvas.MeasureText(endToEndText, TitleFont);
                    // Right justified
                    var textHorizontalIndex = textHorizontalPos + i.DisplayState.Width - textSize.Width - textHeight;
                    var rect = new Rect(textHorizontalIndex, textVerticalPos, textSize.Width, textHeight);
                    canvas.DrawText(endToEndText, rect, TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(NGraphics.Colors.Black));
                }
                else if (i.Definition.Name.Equals(MenuItemInfo.JoinDisk(1817), StringComparison.OrdinalIgnoreCase))
                {
                    // The time from the collector's first start, taken through
                    // GraphTemporals.GetSubtitle, is drawn dimmed, and only when it fits within
                    // the column width.
                    var targetTime = mTraceResults.GraphTemporals.GetSubtitle(result.Collector.FirstStartedAt);
                    var textSize = canvas.MeasureText(targetTime, TitleFont);
                    if (textSize.Width <= i.DisplayState.Width)
                    {
                        // Right align target time if there is enough space available
                        var textHorizontalIndex = textHorizontalPos + i.DisplayState.Width - textSize.Width - textHeight;
                        var rect = new Rect(textHorizontalIndex, textVerticalPos, textSize.Width, textHeight);
                        canvas.DrawText(targetTime, rect, TitleFont, NGraphics.TextAlignment.Left, null, new NGraphics.SolidBrush(NGraphics.Colors.Black.WithAlpha(0.65)));
                    }
                }
                else if (i.Definition.Name.Equals(MenuItemInfo.JoinDisk(1828), StringComparison.OrdinalIgnoreCase))
                {
                    // Two columns reuse CleanXmlFile with the summary row's result, each
                    // translated to its column. The try/finally keeps the canvas state balanced
                    // even if drawing throws.
                    canvas.SaveState();
                    try
                    {
                        CanvasEx.Translate(canvas, textHorizontalPos, 0);
                        CleanXmlFile(canvas, new Size(i.DisplayState.Width, size.Height), result, i);
                    }
                    finally
                    {
                        canvas.RestoreState();
                    }
                }
                else if (i.Definition.Name.Equals(MenuItemInfo.JoinDisk(1843), StringComparison.OrdinalIgnoreCase))
                {
                    canvas.SaveState();
                    try
                    {
                        CanvasEx.Translate(canvas, textHorizontalPos, 0);
                        // This cell's width comes from Definition.Allocate rather than from the
                        // display width.
                        CleanXmlFile(canvas, new Size(i.Definition.Allocate, size.Height), result, i);
                    }
                    finally
                    {
                        canvas.RestoreState();
                    }
                }
                textHorizontalPos += i.DisplayState.Width;
            }
        }

        private static void DisableDockingPane(double fromX, double fromY, double toX, double toY, double distance, out double resultX, out double resultY)
        {
            // Returns the point at the given distance along the line from the first point toward
            // the second; from (0, 0) toward (3, 4) at distance 2 this is (1.2, 1.6).
            var ang = Math.Atan2(toY - fromY, toX - fromX);
            var xLength = distance * Math.Cos(ang);
            var yLength = distance * Math.Sin(ang);

            resultX = fromX + xLength;
            resultY = fromY + yLength;
        }

        //
        // Draws the latency bars, min/max ranges, averages and last samples of every hop.
        //
        protected virtual void ReplaceVector(ICanvas canvas, Size size, List<TextFileEditor> results, double rowHeight, double maxLatency, bool zeroSamples)
        {
            // Main chart colored background
            if (zeroSamples)
            {
                // Without samples, the column gets one flat colour and no bands.
                CanvasEx.FillRectangle(canvas, new Rect(size), new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.colorEnabled)));
            }
            else
            {
                // Bands are painted from the left: the full width first, then the critical width,
                // then the warn width. Each is threshold / maxLatency of the width, capped at the
                // width, so the warn band ends up on top.
                CanvasEx.FillRectangle(canvas, new Rect(size), new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.versionAvailable)));
                CanvasEx.FillRectangle(canvas, new Rect(0, 0,
                    Math.Min(_DisplayConfig.LatencyLevelCritical / maxLatency * size.Width, size.Width),
                    size.Height), new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.logMap)));
                CanvasEx.FillRectangle(canvas, new Rect(0, 0,
                    Math.Min(_DisplayConfig.LatencyLevelWarn / maxLatency * size.Width, size.Width),
                    size.Height), new NGraphics.SolidBrush(DockingPaneDictionary.JoinDisk(AddinSerializer.activeCancel)));
            }
            // The circle radius is 0.4 of the row height halved. The half-height of the min/max
            // ticks is 0.8 of the diameter halved and rounded, so rows of 22 give 4.4 and 4. The
            // axis is narrowed by one diameter so circles at 0 and at maxLatency both stay inside
            // the column.
            var vertPosAdjust = rowHeight / 2;
            var positionSelectorSize = 0.4f;
            var circleRadius = rowHeight * positionSelectorSize / 2;
            var circleDiameter = circleRadius * 2;
            var meterRadius = Math.Round(circleDiameter * 0.8f / 2);
            var axisHorizontalWidth = size.Width - circleDiameter;
            var drawArray = new List<PathOp>();
            var linePath = new List<PathOp>();
            var a = new List<Point>();
            canvas.SaveState();
            // The origin shifts by the rounded radius, matching the header ticks that JoinToolbox
            // draws.
            CanvasEx.Translate(canvas, Math.Round(circleRadius), 0);
            int i = 0;
            foreach (var args in results)
            {
                // (0.5 offset creates a pixel perfect line in the middle of the row)
                var y = Math.Round(rowHeight * i + vertPosAdjust) - 0.5;
                if (!zeroSamples)
                {
                    // The loss bar starts at the column's left edge, undoing the shift, and spans
                    // loss / LostPacketPc of the width, capped at the width. It is 5 pixels
                    // shorter than the row. It is filled, then inset by 1 and outlined; Math.Max
                    // keeps the outline at least 0.1 wide and high.
                    if (args.ShouldDrawPacketLoss)
                    {
                        var pcwidth = _DisplayConfig.GraphPacketLoss && _DisplayConfig.LostPacketPc > 0
                            ? args.PacketLoss / (double)_DisplayConfig.LostPacketPc : 0;
                        var wrectWidth = Math.Min(pcwidth * size.Width, size.Width);
                        var wrect = new Rect(-Math.Round(circleRadius), rowHeight * i, wrectWidth, rowHeight);
                        wrect.Inflate(0, -2.5);
                        CanvasEx.FillRectangle(canvas, wrect, DockingPaneDictionary.JoinDisk(AddinSerializer.generatorCollection));
                        wrect.Inflate(-1, -1);
                        var validwrect = new Rect(wrect.X, wrect.Y, Math.Max(0.1, wrect.Width), Math.Max(0.1, wrect.Height));
                        CanvasEx.StrokeRectangle(canvas, validwrect, DockingPaneDictionary.JoinDisk(AddinSerializer.wrapperInitialized), 1);
                    }
                }

                #region Draw result independent ticks

                // Min and max get short vertical ticks joined by a horizontal line. Both values
                // must be numbers and must not both be zero.
                if (_DisplayConfig.DrawLineToShowMinMaxRange)
                {
                    if (!float.IsNaN(args.Minimum))
                    {
                        if (!float.IsNaN(args.Maximum))
                        {
                            if (args.Minimum != 0 || args.Maximum != 0) // don't show if its 0,0
                            {
                                var minWidth = Math.Round(axisHorizontalWidth * (args.Minimum / maxLatency));

                                linePath.Add(new MoveTo(minWidth, y - meterRadius));
                                linePath.Add(new LineTo(minWidth, y + meterRadius));

                                var maxWidth = Math.Round(axisHorizontalWidth * (args.Maximum / maxLatency));

                                linePath.Add(new MoveTo(maxWidth, y - meterRadius));
                                linePath.Add(new LineTo(maxWidth, y + meterRadius));

                                linePath.Add(new MoveTo(minWidth, y));
                                linePath.Add(new LineTo(maxWidth, y));
                            }
                        }
                    }
                }

                #endregion


                // Each average circle is stroked, and its centre is kept in row order for the
                // connecting lines. Rows with a NaN average are left out of that list, so the line
                // joins the neighbouring averages across them.
                if (!float.IsNaN(args.Average))
                {
                    var averagePoint = new Point(axisHorizontalWidth * (args.Average / maxLatency), y);
                    a.Add(averagePoint);
                    var circlePath = new Rect(averagePoint.X - circleRadius, averagePoint.Y - circleRadius,
                        circleDiameter, circleDiameter);


                    CanvasEx.DrawEllipse(canvas, circlePath.X, circlePath.Y, circlePath.Width, circlePath.Height, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.parentOutput), 1), ConditionSet._brush);
                }

                if (!float.IsNaN(args.LastLatency))
                {
                    // Last latency draw an X
                    var xPosition = axisHorizontalWidth * (args.LastLatency / maxLatency) - circleRadius;
                    // The X fills the circle's bounding square, centred on the last latency.
                    var yPosition = y - circleRadius;
                    var dx = xPosition + circleDiameter;
                    var dy = yPosition + circleDiameter;

                    drawArray.Add(new MoveTo(xPosition, yPosition));
                    drawArray.Add(new LineTo(dx, dy));
                    drawArray.Add(new MoveTo(dx, yPosition));
                    drawArray.Add(new LineTo(xPosition, dy));
                }
                // i advances for every result, so each result keeps its own row even when nothing
                // is drawn for it.
                i++;
            }
            // Draw stuff in arrays
            canvas.DrawPath(linePath, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.activeFont), 1), ConditionSet._brush);
            canvas.DrawPath(drawArray, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.colorCollection), 1), ConditionSet._brush);
            // Each connector is trimmed by the radius at both ends through DisableDockingPane, so
            // it runs from circle edge to circle edge. At least two averages are needed to draw
            // any.
            if (a.Count > 1)
            {
                var connections = new List<PathOp>();
                for (i = 0; i < a.Count - 1; i++)
                {
                    var p1 = a[i];
                    var p2 = a[i + 1];

                    DisableDockingPane(p1.X, p1.Y, p2.X, p2.Y, circleRadius, out double _Orig_X, out double _Orig_Y);

                    connections.Add(new MoveTo(_Orig_X, _Orig_Y));
                    DisableDockingPane(p2.X, p2.Y, p1.X, p1.Y, circleRadius, out _Orig_X, out _Orig_Y);
                    connections.Add(new LineTo(_Orig_X, _Orig_Y));
                }

                canvas.DrawPath(connections, new Pen(DockingPaneDictionary.JoinDisk(AddinSerializer.parentOutput), 1), ConditionSet._brush);
            }
            // Undoes the radius shift made before the row loop.
            canvas.RestoreState();
        }

        //
        // Draws the results table with its column headers, the hop rows, the summary row
        // and the latency chart column.
        //
        public void ShowPciture(NGraphics.ICanvas canvas, Size size, DirectoryLoader columns, EmulatorResolver displayStates)
        {
            // Result rows come from mTraceResults, and every row uses the height from
            // UpdateOptions.
            var ResultCollection = mTraceResults.ViewBookmark();

            var RenderY = UpdateOptions();

            List<ViewLayout> ColumnList = new List<ViewLayout>();

            // Use the provided column configuration to modify our rendering.
            if (displayStates != null)
            {
                // When display states are given, only those not hidden and with a non-negative
                // index are used, in index order. Each is matched to the first definition whose
                // name passes SelectionContext.JoinDisk.
                foreach (var i in displayStates.Where((args) => args.Hidden == false && args.Index >= 0).OrderBy((x) => x.Index))
                {
                    var Definition = columns.FirstOrDefault((args) => SelectionContext.JoinDisk(args.Name, i.ColDefName));
                    ColumnList.Add(new ViewLayout()
                    {
                        Definition = Definition,
                        DisplayState = i
                    });
                }
            }
            else
            {
                // Use the visible columns in their default widths.
                var Columns = columns.Where((x) => x.Visible).ToList();
                // Without display states, each visible definition gets its Allocate width and its
                // list position as its index.
                for (int i = 0; i < Columns.Count; i++)
                {
                    var Definition = Columns[i];
                    ColumnList.Add(new ViewLayout()
                    {
                        Definition = Definition,
                        DisplayState = new Seldevel.ViewModel.ColumnDisplayState()
                        {
                            ColDefName = Definition.Name,
                            Index = i,
                            Width = Definition.Allocate
                        }
                    });
                }

                // Evenly distribute the remaining width to all resizable columns.
                var FlexibleWidth = size.Width - ColumnList.Sum((x) => x.DisplayState.Width);
                // Leftover width is shared evenly among columns with SizeAbility above 0: 800 wide
                // with 500 fixed and two flexible columns adds 150 to each. A negative remainder
                // narrows those columns instead.
                double Columns2 = ColumnList.Count((x) => x.Definition.SizeAbility > 0);
                var WeightedWidth = FlexibleWidth / Columns2;
                foreach (var i in ColumnList.Where((x) => x.Definition.SizeAbility > 0))
                {
                    i.DisplayState.Width += WeightedWidth;
                }
            }

            // The header row goes at the top, then one white row background per result, each one
            // row lower.
            ClearMenuItem(canvas, new Size(size.Width, RenderY), ColumnList);
            for (int i = 0; i < ResultCollection.Count; i++)
            {
                canvas.SaveState();
                CanvasEx.Translate(canvas, 0, (i + 1) * RenderY);
                DeleteCommand(canvas, new Size(size.Width, RenderY), i, ResultCollection.Count);
                canvas.RestoreState();
            }

            //
            // Render column headers first.
            var LastXPos = 0.0;
            // Headers are laid out left to right by accumulating widths, and the try/finally keeps
            // the canvas state balanced.
            foreach (var Column in ColumnList)
            {
                canvas.SaveState();
                try
                {
                    var ColumnSize = new Size(Column.DisplayState.Width, RenderY);
                    CanvasEx.Translate(canvas, LastXPos, 0);
                    JoinToolbox(canvas, ColumnSize, Column, mTraceResults.MaxRouteLatency);
                }
                finally
                {
                    canvas.RestoreState();
                }

                LastXPos += Column.DisplayState.Width;
            }

            //
            // Render results below...
            //
            ViewLayout UpdateColumn = null;
            double UpdateColumnX = 0.0;
            // Columns are walked again for every row with the same widths, so the chart column and
            // its X are found on each row and always come out the same.
            for (int i = 0; i < ResultCollection.Count; i++)
            {
                var XPos = 0.0;
                foreach (var CurrentColumn in ColumnList)
                {
                    if (ContextContext.JoinDisk(CurrentColumn.Definition) == null)
                    {
                        canvas.SaveState();
                        try
                        {
                            // Each column def has its own width, so make a separate size for each one.
                            const int PADDING_LEFT_HOP = 3; // pixels left of each hop entry
                            var ColumnSize = new Size(CurrentColumn.DisplayState.Width, RenderY);

                            CanvasEx.Translate(canvas, XPos, (i + 1) * RenderY);

                            // When PackageEditor.JoinDisk returns a value for the column, the cell
                            // is padded by 3 pixels and may get a coloured marker before its text.
                            if (PackageEditor.JoinDisk(CurrentColumn.Definition) != null)
                            {
                                CanvasEx.Translate(canvas, PADDING_LEFT_HOP, 0);
                                ColumnSize.Width = ColumnSize.Width - PADDING_LEFT_HOP;

                                // The marker needs a non-negative average, a non-empty host and at
                                // least one packet. Its colour follows the same warn and critical
                                // thresholds as the header key.
                                if (ResultCollection[i].Average >= 0.0f)
                                {
                                    if (!ResultCollection[i].Host.IsEmpty())
                                    {
                                        // Draw the colored marker behind the hop number.
                                        if (ResultCollection[i].TotalPacketCount > 0)
                                        {

                                            float LatencyAverage = ResultCollection[i].Average;
                                            NGraphics.Color ShadeBrush = NGraphics.Colors.Clear;
                                            if (LatencyAverage < _DisplayConfig.LatencyLevelWarn)
                                            {
                                                ShadeBrush = DockingPaneDictionary.JoinDisk(AddinSerializer.propStoreLength);
                                            }
                                            else if (LatencyAverage < _DisplayConfig.LatencyLevelCritical)
                                            {
                                                ShadeBrush = DockingPaneDictionary.JoinDisk(AddinSerializer.activeData);
                                            }
                                            else
                                            {
                                                ShadeBrush = DockingPaneDictionary.JoinDisk(AddinSerializer.firstContainer);
                                            }

                                            // The marker is a circle as tall as the row minus 2.
                                            // When the hop number is wider than
                                            // MenuItemInfo.JoinDisk(1751), a rectangle and a
                                            // second circle stretch it into a pill; with rows of
                                            // 22 and 8 extra pixels, the pill runs from 0 to 28.
                                            var HopWidth = canvas.MeasureText(MenuItemInfo.JoinDisk(1751), TitleFont).Width;
                                            var IndWidth = canvas.MeasureText(ResultCollection[i].Hop.ToString(), TitleFont).Width;

                                            canvas.DrawEllipse(new Rect(0, 1, RenderY - 2, RenderY - 2), null, new NGraphics.SolidBrush(ShadeBrush));

                                            if (IndWidth > HopWidth)
                                            {
                                                CanvasEx.DrawRectangle(canvas, (RenderY - 2) / 2, 1, IndWidth - HopWidth, RenderY - 2, null, new NGraphics.SolidBrush(ShadeBrush));
                                                canvas.DrawEllipse(new Rect(IndWidth - HopWidth, 1, RenderY - 2, RenderY - 2), null, new NGraphics.SolidBrush(ShadeBrush));
                                            }
                                        }
                                    }
                                }
                            }

                            CleanXmlFile(canvas, ColumnSize, ResultCollection[i], CurrentColumn);
                        }
                        finally
                        {
                            canvas.RestoreState();
                        }
                    }
                    else
                    {
                        // The chart column is rendered last so it can be drawn over the others.
                        UpdateColumn = CurrentColumn;
                        UpdateColumnX = XPos;
                    }
                    XPos += CurrentColumn.DisplayState.Width;
                }
            }

            // The summary row is added only when the final destination was reached. It starts one
            // pixel below the row after the last result and is one pixel shorter, so the line
            // DeleteCommand draws under the last row stays visible.
            if (mTraceResults.FinalDestinationReached)
            {
                canvas.SaveState();
                try
                {
                    CanvasEx.Translate(canvas, 0, (ResultCollection.Count + 1) * RenderY + 1);
                    var lastHop = ResultCollection.Last();
                    IncreaseConfig(canvas, new Size(size.Width, RenderY - 1), lastHop, ColumnList);
                }
                finally
                {
                    canvas.RestoreState();
                }
            }

            if (UpdateColumn != null)
            {
                canvas.SaveState();
                try
                {
                    // The chart column spans all result rows, starting just below the header. It
                    // is drawn after everything else so it covers the cells beneath it.
                    CanvasEx.Translate(canvas, UpdateColumnX, RenderY);
                    var SecondColumnSize = new Size(UpdateColumn.DisplayState.Width, RenderY * ResultCollection.Count);
                    ReplaceVector(canvas, SecondColumnSize, ResultCollection, RenderY, mTraceResults.MaxRouteLatency, mTraceResults.ZeroSamplesInSet);
                }
                finally
                {
                    canvas.RestoreState();
                }
            }
        }
    }
}
