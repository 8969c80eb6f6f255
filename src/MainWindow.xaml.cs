/*
 * Collects machine parameters from numeric inputs and unit combo boxes, passes them to a GenMap
 * whose calc method runs on a background thread, and draws the chosen result grid as an OxyPlot
 * heat map. A DispatcherTimer on the UI thread polls the GenMap every 100 ms for progress and
 * completion. When the run is finished, plotMap renders the map and Resultreaded is called before
 * the controls are re-enabled. The elements and typelement arrays drive saving the inputs to XML
 * and loading them back by control name. Both cancel and load ask the GenMap to break off and stop
 * the timer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Microsoft.Win32;
using System.Xml;
using System.IO;
using Xceed.Wpf.Toolkit;

namespace Mapper
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Names of the input controls, looked up with FindName when saving and loading; order
        /// matters because loading maps the XML child at position i back to elements[i].
        /// </summary>
        String[] elements = new String[] { "np", "Rphase", "Ld", "Lq", "Psipm", "Tfric", "nTfric", "potTfric", "Pfe", "nPfe", "potPfe", "Imax_rms", "Umax_rms", "n_max", "modus", "gamma_modus", "Show", "levels", "nstep", "tstep" };
        /// <summary>
        /// Kind of each entry in elements, index for index: 1 is a DoubleUpDown value, 2 is a
        /// DoubleUpDown plus a ComboBox named "Unit" + name, 3 is a ComboBox selection. Both arrays
        /// must keep the same length and order.
        /// </summary>
        int[] typelement = new int[] { 1, 2, 2, 2, 2, 2, 1, 1, 1, 1, 1, 1, 1, 1, 3, 1, 3, 1, 1, 1 };

        private int font_size = 14;
        private String font_family = "Segoe UI";
        System.Windows.Media.FontFamily Font_FamilyGUI = null;
        System.Windows.Media.Typeface Type_face = null;
        /// <summary>
        /// Created anew for each run; cancel_Click tolerates it still being null before the first
        /// run.
        /// </summary>
        DispatcherTimer dt = null;
        Thread calc = null;
        /// <summary>
        /// Replaced on each start and after loading; the timer and plot code always read from
        /// whichever instance is current.
        /// </summary>
        GenMap gen = null;
        String folder = "";
        DateTime starttime = new DateTime();
        /// <summary>
        /// Progress denominator set at start, against which gen.getIndex() is scaled to a
        /// percentage.
        /// </summary>
        int index = 0;

        public MainWindow()
        {
            InitializeComponent();

            Font_FamilyGUI = new FontFamily(font_family);
            Type_face = new Typeface(font_family);

            // Directory of the running assembly with the CodeBase URI prefix stripped and a
            // trailing backslash added; the file dialogs open its Save subfolder.
            folder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Replace("file:\\", "") + "\\";
            // A GenMap exists from the start so that Button_Click can query its started and
            // finished state on first use.
            gen = new GenMap();
            mapPlot.Model = clearPlot("", "speed [1/min]", "torque [Nm]");
        }

        /// <summary>
        /// Builds a heat map of data over the x and y ranges, with a colour axis spanning the
        /// data's minimum and maximum, and overlays max as a thick black outline. max is a two-row
        /// array: row 0 holds x values and row 1 holds y values, column by column.
        /// </summary>
        public PlotModel plot2DMap(double[,] data, double[] x, double[] y, String title, String xlabel, String ylabel, String zlabel, double[,] max, double[,] supporty)
        {
            PlotModel pm = new PlotModel();
            pm.Title = title;
            pm.TitleFont = font_family;
            pm.Padding = new OxyThickness(0, 0, 30, 0);
            LinearColorAxis lca = new LinearColorAxis();
            lca.IsZoomEnabled = true;
            // Values outside the colour range and invalid numbers are drawn fully transparent, so
            // cells without a usable result leave the background visible.
            lca.LowColor = OxyColor.FromArgb(0, 255, 255, 255);
            lca.Minimum = data.Min2D(false);
            lca.HighColor = OxyColor.FromArgb(0, 255, 255, 255);
            lca.Maximum = data.Max2D();
            lca.InvalidNumberColor = OxyColor.FromArgb(0, 255, 255, 255);
            lca.Position = AxisPosition.Right;
            // One palette colour per level from the levels control, each made slightly translucent
            // (alpha 230 of 255).
            OxyPalette pal = OxyPalettes.Jet((int)levels.Value);
            for (int i = 0; i < (int)levels.Value; i++)
                pal.Colors[i] = OxyColor.FromArgb(230, pal.Colors[i].R, pal.Colors[i].G, pal.Colors[i].B);
            lca.Palette = pal;
            lca.Title = zlabel;
            pm.Axes.Add(lca);


            HeatMapSeries hms = new HeatMapSeries();
            hms.Title = "";
            hms.Interpolate = false;
            hms.Background = OxyColor.FromArgb(0, 255, 255, 255);
            // The grid is stretched evenly from the smallest to the largest x and y value,
            // whatever the spacing of the lists.
            hms.X0 = x.Min();
            hms.X1 = x.Max();
            hms.Y0 = y.Min();
            hms.Y1 = y.Max();
            hms.Data = data;

            LinearAxis al = new LinearAxis();
            al.Position = AxisPosition.Left;
            al.Minimum = hms.Y0;
            al.Maximum = hms.Y1;
            al.Title = ylabel;
            al.TitleFont = this.font_family;
            al.FontSize = this.font_size;
            al.Font = font_family;
            al.MajorGridlineColor = OxyColors.Black;
            al.MajorGridlineStyle = LineStyle.Dash;
            al.MajorGridlineThickness = 0.5;
            al.IsZoomEnabled = false;

            LinearAxis al1 = new LinearAxis();
            al1.Position = AxisPosition.Bottom;
            al1.Minimum = hms.X0;
            al1.Maximum = hms.X1;
            al1.Title = xlabel;
            al1.TitleFont = this.font_family;
            al1.FontSize = this.font_size;
            al1.Font = font_family;
            al1.MajorGridlineColor = OxyColors.Black;
            al1.MajorGridlineStyle = LineStyle.Dash;
            al1.MajorGridlineThickness = 0.5;
            al1.IsZoomEnabled = false;



            pm.Series.Add(hms);
            pm.Axes.Add(al);
            pm.Axes.Add(al1);


            //max
            LineSeries ls;
            ls = new LineSeries();
            ls.Color = OxyColors.Black;
            ls.StrokeThickness = 3;
            // max.Length / max.Rank equals the column count only because max has two rows; for
            // example, a 2 x 50 array gives 100 / 2 = 50.
            for (int i = 0; i < max.Length / max.Rank; i++)
            {
                // Columns where either coordinate is zero are skipped, so unset entries do not
                // pull the line to the origin.
                if ((max[0, i] != 0) & (max[1, i] != 0))
                    ls.Points.Add(new DataPoint(max[0, i], max[1, i]));
            }


            // Closes the outline from the last kept point down to 0.01 times gen.getTmax(), across
            // to 0.01 times gen.getNmax(), and up to the first column's y value; Last() needs at
            // least one kept point.
            ls.Points.Add(new DataPoint(ls.Points.Last().X, gen.getTmax() * 0.01));
            ls.Points.Add(new DataPoint(gen.getNmax() * 0.01, gen.getTmax() * 0.01));
            ls.Points.Add(new DataPoint(gen.getNmax() * 0.01, max[1, 0]));


            pm.Series.Add(ls);
            return pm;
        }

        /// <summary>
        /// Empty plot with a fixed 0 to 2 y range and an x range from 1 % to 100 % of the current
        /// n_max input; for example, n_max 6000 gives 60 to 6000.
        /// </summary>
        public PlotModel clearPlot(String title, String xlabel, String ylabel)
        {
            PlotModel pm = new PlotModel();
            pm.Title = title;
            pm.TitleFont = font_family;
            pm.Padding = new OxyThickness(0, 0, 30, 0);

            LinearAxis al = new LinearAxis();
            al.Position = AxisPosition.Left;
            al.Minimum = 0;
            al.Maximum = 2;
            al.Title = ylabel;
            al.TitleFont = this.font_family;
            al.FontSize = this.font_size;
            al.Font = font_family;
            al.MajorGridlineColor = OxyColors.Black;
            al.MajorGridlineStyle = LineStyle.Dash;
            al.MajorGridlineThickness = 0.5;
            al.IsZoomEnabled = false;

            LinearAxis al1 = new LinearAxis();
            al1.Position = AxisPosition.Bottom;
            al1.Minimum = (double)n_max.Value * 0.01;
            al1.Maximum = (double)n_max.Value;
            al1.Title = xlabel;
            al1.TitleFont = this.font_family;
            al1.FontSize = this.font_size;
            al1.Font = font_family;
            al1.MajorGridlineColor = OxyColors.Black;
            al1.MajorGridlineStyle = LineStyle.Dash;
            al1.MajorGridlineThickness = 0.5;
            al1.IsZoomEnabled = false;

            pm.Axes.Add(al);
            pm.Axes.Add(al1);
            return pm;
        }

        /// <summary>
        /// A run starts only when the current GenMap is neither started nor finished, so a finished
        /// result blocks a new start until checkAndReadResult has called Resultreaded.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if ((gen.isStarted() == false) && (gen.isFinished() == false))
            {
                gen = new GenMap();
                gen.setNp((short)np.Value);
                // Each value is divided by 10^(3 * unit index) from getFaktor; for example, 5 with
                // unit index 1 becomes 0.005.
                gen.setRphase((double)Rphase.Value / getFaktor(UnitRphase));
                gen.setLd((double)Ld.Value / getFaktor(UnitLd));
                gen.setLq((double)Lq.Value / getFaktor(UnitLq));
                gen.setPsipm((double)Psipm.Value / getFaktor(UnitPsipm));
                gen.setTfric((double)Tfric.Value / getFaktor(UnitTfric));
                gen.setNTfric((double)nTfric.Value);
                gen.setPowerTfric((double)potTfric.Value);
                gen.setPfe((double)Pfe.Value);
                gen.setNPfe((double)nPfe.Value);
                gen.setPowerPfe((double)potPfe.Value);
                gen.setImax((double)Imax_rms.Value);
                gen.setUmax((double)Umax_rms.Value);
                gen.setNmax((double)n_max.Value);

                // Indices 0, 1 and 2 select maxeta, mincurrent and constgamma; any other index
                // leaves setModus uncalled.
                if (modus.SelectedIndex == 0) gen.setModus(GenMap.modus.maxeta);
                if (modus.SelectedIndex == 1) gen.setModus(GenMap.modus.mincurrent);
                if (modus.SelectedIndex == 2) gen.setModus(GenMap.modus.constgamma);
                gen.setGammaModus(-(double)gamma_modus.Value);
                gen.setNstep((int)nstep.Value);
                gen.setTstep((int)tstep.Value);
                // As a background thread it does not keep the process alive on exit; results are
                // read back only through the timer ticks.
                calc = new Thread(gen.calc);
                calc.IsBackground = true;
                calc.Start();

                dt = new DispatcherTimer();
                dt.Tick += new EventHandler(checkAndReadResult);
                dt.Interval = TimeSpan.FromMilliseconds(100);
                dt.Start();

                starttime = DateTime.Now;
                // Controls that would trigger a replot or a restart stay disabled until completion
                // or cancel.
                Show.IsEnabled = false;
                levels.IsEnabled = false;
                compute.IsEnabled = false;

                // Expected step count for the progress bar; for example, nstep 50 and interfac 10
                // gives 50 * 10 + 50 + 50 = 600.
                index = gen.getNstep() * gen.getInterfac() + gen.getNstep() + gen.getNstep();
            }
        }

        /// <summary>
        /// On each tick, converts gen.getIndex() into a percentage of index (300 of 600 shows 50%);
        /// on completion it plots, stops polling, releases the result and re-enables the controls.
        /// </summary>
        private void checkAndReadResult(Object sender, EventArgs e)
        {
            progress.Value = (double)gen.getIndex() / (double)index * 100;
            programmString.Content = Math.Ceiling(progress.Value).ToString() + "%";

            if (gen.isFinished() == true)
            {
                // The map is plotted before Resultreaded resets the finished state checked in
                // Button_Click.
                plotMap();
                dt.Stop();
                gen.Resultreaded();
                Show.IsEnabled = true;
                levels.IsEnabled = true;
                compute.IsEnabled = true;
            }
        }

        /// <summary>
        /// Picks the GenMap result grid that matches the Show selection, labels the colour axis
        /// with name and unit, and replaces the plot model. IsLoaded skips selection events raised
        /// while the window is still being built, and an unmatched selection leaves map null and
        /// the plot unchanged.
        /// </summary>
        private void plotMap()
        {
            if (this.IsLoaded)
            {
                double[,] map = null;
                String zbeschriftung1 = "";
                String zbeschriftung2 = "";

                switch (Show.SelectedIndex)
                {
                    case 0:
                        map = gen.getEtaInt();
                        zbeschriftung1 = "efficiency factor";
                        zbeschriftung2 = "[%]";
                        break;
                    case 1:
                        map = gen.getCurrentInt();
                        zbeschriftung1 = "current";
                        zbeschriftung2 = "[A]";
                        break;
                    case 2:
                        map = gen.getPvInt();
                        zbeschriftung1 = "losses";
                        zbeschriftung2 = "[W]";
                        break;
                    case 3:
                        map = gen.getGammaInt();
                        zbeschriftung1 = "gamma";
                        zbeschriftung2 = "[°elek]";
                        break;
                    case 4:
                        map = gen.getPowerInt();
                        zbeschriftung1 = "output power";
                        zbeschriftung2 = "[W]";
                        break;
                    case 5:
                        map = gen.getVoltageInt();
                        zbeschriftung1 = "voltage";
                        zbeschriftung2 = "[V]";
                        break;
                }
                // The speed and torque lists give the axes, and getTmaxList supplies the outline
                // drawn over the map.
                if (map != null) mapPlot.Model = plot2DMap(map, gen.getNlist(), gen.getTlist(), zbeschriftung1, "speed [1/min]", "torque [Nm]", zbeschriftung1 + " " + zbeschriftung2, gen.getTmaxList(), gen.getSupport());
            }
        }

        /// <summary>
        /// Unit index k gives a factor of 10^(3k): index 0 gives 1, index 1 gives 1000 and index 2
        /// gives 1e6.
        /// </summary>
        private double getFaktor(ComboBox unit)
        {
            return Math.Pow(10, unit.SelectedIndex * 3);
        }

        private void Show_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            plotMap();
        }

        /// <summary>
        /// Replots with the new level count only once gen reports a ready result; gen is still null
        /// if this fires during InitializeComponent, before the constructor assigns it.
        /// </summary>
        private void levels_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if ((levels.Value > 0) && (levels.Value != null) && (gen != null))
            {
                if (gen.isReady() == true)
                {
                    plotMap();
                }
            }
        }

        private void modus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsLoaded)
            {
                // gamma_modus can be edited only in constgamma mode (index 2).
                if (modus.SelectedIndex == 2) gamma_modus.IsEnabled = true; else gamma_modus.IsEnabled = false;
            }
        }

        private void info_Click(object sender, RoutedEventArgs e)
        {
            InfoWindow infowindow = new InfoWindow();
            infowindow.ShowDialog();
        }

        private void cclosed_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Writes one child element per entry of elements under a MAPPER root, in array order:
        /// Value for numeric entries, Unitindex as well for type 2, and Selectindex for type 3.
        /// Loading relies on both this order and the attribute positions.
        /// </summary>
        private void save_as_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dia = new SaveFileDialog();
            dia.InitialDirectory = folder + "Save\\";
            dia.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
            dia.FilterIndex = 0;

            if (dia.ShowDialog().Value == true)
            {
                XmlDocument doc = new XmlDocument();
                // root node
                XmlElement root = doc.CreateElement("MAPPER");

                for (int i = 0; i < elements.Count(); i++)
                {
                    XmlElement elem1 = doc.CreateElement(elements[i]);
                    if ((typelement[i] == 1) || (typelement[i] == 2))
                    {
                        DoubleUpDown num = (DoubleUpDown)this.FindName(elements[i]);
                        elem1.SetAttribute("Value", num.Value.ToString());
                    }
                    if (typelement[i] == 2)
                    {
                        ComboBox combo2 = (ComboBox)this.FindName("Unit" + elements[i]);
                        elem1.SetAttribute("Unitindex", combo2.SelectedIndex.ToString());
                    }
                    if (typelement[i] == 3)
                    {

                        ComboBox combo = (ComboBox)this.FindName(elements[i]);
                        elem1.SetAttribute("Selectindex", combo.SelectedIndex.ToString());
                    }
                    root.AppendChild(elem1);
                }
                doc.AppendChild(root);
                doc.Save(dia.FileName);
            }
        }

        /// <summary>
        /// Reads a file in the layout save_as_Click writes and assigns values by child position,
        /// not by tag name: child i goes to elements[i] according to typelement[i]. Afterwards any
        /// running computation is cancelled and the GenMap, plot and progress display are reset.
        /// </summary>
        private void load_from_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dia = new OpenFileDialog();
            dia.InitialDirectory = folder + "Save\\";
            dia.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
            dia.FilterIndex = 0;

            if (dia.ShowDialog().Value == true)
            {
                XmlDocument doc = new XmlDocument();

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreComments = true;
                // DTD validation is requested; a malformed file shows the parser message and
                // returns before any control is changed.
                settings.ValidationType = ValidationType.DTD;
                using (XmlReader reader = XmlReader.Create(dia.FileName, settings))
                {
                    try
                    {
                        doc.Load(reader);
                    }
                    catch (XmlException ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                        return;
                    }
                }
                // Only the first MAPPER element is read.
                XmlNodeList nl = doc.GetElementsByTagName("MAPPER").Item(0).ChildNodes;

                for (int i = 0; i < nl.Count; i++)
                {
                    if ((typelement[i] == 1) || (typelement[i] == 2))
                    {
                        DoubleUpDown num = (DoubleUpDown)this.FindName(elements[i]);
                        XmlNode node = nl.Item(i);
                        // Attributes[0] is Value and Attributes[1] is Unitindex, following the
                        // order in which save_as_Click set them.
                        num.Value = Convert.ToDouble(node.Attributes[0].Value);
                    }
                    if (typelement[i] == 2)
                    {
                        ComboBox combo2 = (ComboBox)this.FindName("Unit" + elements[i]);
                        XmlNode node = nl.Item(i);
                        combo2.SelectedIndex = Convert.ToInt32(node.Attributes[1].Value);
                    }
                    if (typelement[i] == 3)
                    {
                        ComboBox combo = (ComboBox)this.FindName(elements[i]);
                        XmlNode node = nl.Item(i);
                        combo.SelectedIndex = Convert.ToInt32(node.Attributes[0].Value);
                    }
                }

                //alles resetten :)
                cancel_Click(sender, e);
                // Replacing gen and the plot model means that no result from before the load stays
                // displayed.
                gen = new GenMap();
                mapPlot.Model = clearPlot("", "speed [1/min]", "torque [Nm]");
                progress.Value = 0;
                programmString.Content = Math.Ceiling(progress.Value).ToString() + "%";

            }
        }

        /// <summary>
        /// Exports the current plot as a PNG at the control's Width and Height on a white
        /// background; the default file name is the Show item text with its spaces removed.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dia = new SaveFileDialog();
            dia.InitialDirectory = folder + "Save\\";
            dia.Filter = "png files (*.png)|*.png|All files (*.*)|*.*";
            dia.FilterIndex = 0;
            ComboBoxItem item = (ComboBoxItem)Show.SelectedItem;
            dia.FileName = ((String)item.Content).Replace(" ", "");

            if (dia.ShowDialog().Value == true)
            {
                if (mapPlot.Model != null)
                    mapPlot.SaveBitmap(dia.FileName, (int)mapPlot.Width, (int)mapPlot.Height, OxyColors.White);
            }
        }

        /// <summary>
        /// Resets the progress display, asks gen to stop through breakCalc, stops polling and
        /// re-enables the controls; it does not wait for the background thread to end.
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            if (gen != null)
            {
                progress.Value = 0;
                programmString.Content = Math.Ceiling(progress.Value).ToString() + "%";
                gen.breakCalc();
                if (dt != null) dt.Stop();
                Show.IsEnabled = true;
                levels.IsEnabled = true;
                compute.IsEnabled = true;
            }
        }
    }
}
