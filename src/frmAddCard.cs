/*
 * Card picker shown when the program starts without arguments. On load it replaces the designer's
 * placeholder tabs with one owner-drawn tab per card from ExternalSignature.GetCards, each holding
 * a two-column list of token and certificate details. Each tab's Tag carries the card's token
 * serial and subject name joined by "|". OK prints the selected tab's Tag to standard output
 * before closing, and Cancel closes with no output.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalmeTra
{
    public partial class frmAddCard : Form
    {
        public String CardName { get; set; }
        public String PIN { get; set; }
        public String SN { get; set; }
        public String Cert { get; set; }

        public bool bNew = true;



        public frmAddCard()
        {
            InitializeComponent();
        }

        public frmAddCard(string[] args)
        {
            InitializeComponent();
        }

        private void frmAddCard_Load(object sender, EventArgs e)
        {
            try
            {
                // This removes tabPage1 and tabPage2, and lstProperties with them, so only card
                // tabs remain; with no cards the control is left empty.
                tabCards.TabPages.Clear();
                foreach (SmartCard c in ExternalSignature.GetCards())
                {
                    // The "\n" splits the header over two lines, which the owner-drawn tabs render
                    // and the 42-pixel tab height set below makes room for.
                    TabPage tp = new TabPage(c.ManufacturerID + "\n" + c.Model + " Key " + c.SlotDescription);
                    tp.Tag = c.TokenSerial + "|" + c.SubjectName;
                    tabCards.TabPages.Add(tp);
                    // The page joins tabCards before CreateListView reads its Width and Height to
                    // size the list.
                    tp.Controls.Add(CreateListView(c, tp));

                }
                tabCards.ItemSize = new Size(tabCards.ItemSize.Width, 42);
            }
            catch(Exception ex)
            {
                // On failure, tabs already added are kept and the message is logged and shown; the
                // form still opens.
                Log.Write2Log("Load Faled with error : " + ex.Message);
                MessageBox.Show(ex.Message);
            }
        }

        private ListView CreateListView(SmartCard c, TabPage t)
        {
            ListView lv = new ListView();
            // The list sits 10 pixels in from the page's top-left corner, 20 pixels narrower and
            // 45 pixels shorter than the page.
            lv.Bounds = new Rectangle(new Point(10, 10), new Size(t.Width - 20, t.Height - 45));
            lv.View = View.Details;
            lv.GridLines = true;
            // Two untitled columns split the list width minus 5 evenly; for example, a 936-pixel
            // list gives two 465-pixel columns.
            lv.Columns.Add("", (lv.Width - 5) / 2);
            lv.Columns.Add("", (lv.Width - 5) / 2);

            ListViewItem item;
            item = new ListViewItem(new string[] { "Card Name", c.Model });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Card Label", c.TokenLabel });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Card Serial Number", c.TokenSerial });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Issuer Name", c.IssuerName });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Issuer Organization", c.IssuerOrganization });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Serial Number", c.SerialNumber });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Subject Name", c.SubjectName });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Subject Organization", c.SubjectOrganization });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Valid From", c.ValidFrom });
            lv.Items.Add(item);
            item = new ListViewItem(new string[] { "Valid To", c.ValidTo });
            lv.Items.Add(item);

            return lv;
        }

        private void tabCards_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The selected tab is filled with the window colour and the others with the control
            // colour, so it stands out.
            if (e.Index == this.tabCards.SelectedIndex)
            {
                e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);
            }
            else
            {
                //set the background color for all others
                e.Graphics.FillRectangle(SystemBrushes.Control, e.Bounds);
            }
            TabPage p = this.tabCards.TabPages[e.Index];

            //set the display position of the text in the tab header
            Point pt = new Point(e.Bounds.X + 2, e.Bounds.Y + 4);
            // Text is drawn 2 pixels right and 4 down from the tab's corner, in the control's
            // font; DrawString breaks the header at its "\n".
            e.Graphics.DrawString(p.Text, this.tabCards.Font, SystemBrushes.ControlText, pt);
            e.DrawFocusRectangle();
        }

        private void lstProperties_DrawItem(object sender, DrawItemEventArgs e)
        {
        }

        /// <summary>
        /// This writes the selected card's serial|subject tag to standard output so a calling
        /// process can read it. With no card listed nothing is written.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (tabCards.SelectedTab != null)
            {
                // Tag holds the serial|subject string set at load, and SN keeps the same string.
                SN = tabCards.SelectedTab.Tag.ToString();
                Console.WriteLine(SN);
            }
            this.Close();
        }

        /// <summary>
        /// Closes without writing, so a caller reading standard output gets nothing.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
