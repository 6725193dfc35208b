/*
 * Makes a GridView in which every row is rendered for editing and changes to several rows are
 * saved in one step. InitializeRow hooks the change events of text boxes, check boxes and
 * drop-down lists in each cell. When those events fire on postback, the row index is recorded in a
 * list held in view state, so it survives between requests. Save updates each recorded row and
 * empties the list, and the button named by SaveButtonID triggers Save followed by a rebind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace NORDEREN.GUI
{
    [ToolboxBitmap(typeof(BulkEditGridView), "NORDEREN.BulkEditGridView.bmp")]
    public class BulkEditGridView : GridView
    {
        /// <summary>
        /// Row indexes edited since the last save. A missing entry is created as an empty list on
        /// first read, while an entry of another type throws.
        /// </summary>
        private List<int> dirtyRows
        {
            get
            {
                object o = ViewState["dirtyRows"];
                if (o == null)
                    dirtyRows = new List<int>();
                else if (!(o is List<Int32>))
                    throw new ApplicationException("dirtyRows im ViewState hat nicht den Typ List<int>!");

                return (List<int>)ViewState["dirtyRows"];
            }
            set
            {
                ViewState["dirtyRows"] = value;
            }
        }

        protected override GridViewRow CreateRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType,
            DataControlRowState rowState)
        {
            // Adding the Edit flag to whatever state the row would get makes every data row,
            // alternating or not, render its edit template.
            return base.CreateRow(rowIndex, dataSourceIndex, rowType, rowState | DataControlRowState.Edit);
        }

        [IDReferenceProperty(typeof(Control))]
        public string SaveButtonID
        {
            get
            {
                string id = (string)ViewState["SaveButtonID"];
                // An unset ID reads as an empty string, which OnLoad treats as having no save
                // button.
                return id is null ? String.Empty : id;
            }
            set
            {
                ViewState["SaveButtonID"] = value;
            }
        }

        protected override void InitializeRow(GridViewRow row, DataControlField[] fields)
        {
            base.InitializeRow(row, fields);
            foreach (DataControlFieldCell cell in row.Cells)
            {
                if (cell.Controls.Count > 0)
                {
                    AddChangedHandlers(cell.Controls);
                }
            }
        }

        private void AddChangedHandlers(ControlCollection controls)
        {
            // Only the cell's direct children are examined and other control types are ignored, so
            // changes in those controls never mark the row.
            foreach (Control ctrl in controls)
            {
                if (ctrl is TextBox)
                {
                    ((TextBox)ctrl).TextChanged += new EventHandler(HandleRowChanged);
                }
                else if (ctrl is CheckBox)
                {
                    ((CheckBox)ctrl).CheckedChanged += new EventHandler(HandleRowChanged);
                }
                else if (ctrl is DropDownList)
                {
                    ((DropDownList)ctrl).SelectedIndexChanged += new EventHandler(HandleRowChanged);
                }
            }
        }

        void HandleRowChanged(object sender, EventArgs args)
        {
            Control editedControl = (Control)sender;
            GridViewRow editedRow = editedControl.NamingContainer as GridViewRow;
            if (editedRow != null)
            {
                // The duplicate check keeps one entry per row: editing a text box and a check box
                // in row 2 and a text box in row 5 leaves [2, 5].
                if (!dirtyRows.Contains(editedRow.RowIndex))
                {
                    dirtyRows.Add(editedRow.RowIndex);
                }
            }
        }

        private Control RecursiveFindControl(Control namingcontainer, string controlName)
        {
            // Searches the given naming container, then each outer naming container in turn, and
            // returns null once the top is passed without a match.
            Control ctrl = namingcontainer.FindControl(controlName);
            if (ctrl != null)
                return ctrl;
            else if (namingcontainer.NamingContainer != null)
                return RecursiveFindControl(namingcontainer.NamingContainer, controlName);

            return null;
        }

        public void Save()
        {
            foreach (int rowIndex in dirtyRows)
            {
                // Mono's GridView updates only the row at EditIndex
                EditIndex = rowIndex;
                // Passing false skips validation for each row update.
                UpdateRow(rowIndex, false);
            }
            dirtyRows.Clear();
        }

        void SaveClicked(object sender, EventArgs e)
        {
            Save();
            this.DataBind();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Automatisch den Verlinkten Button mit der Aktion "Speichern" verdrahten
            if (!String.IsNullOrEmpty(this.SaveButtonID))
            {
                // If the ID matches nothing, or matches a control that is not a Button, LinkButton
                // or ImageButton, no save handler is wired.
                Control ctrl = this.RecursiveFindControl(this.NamingContainer, this.SaveButtonID);
                if (ctrl != null)
                {
                    if (ctrl is Button)
                    {
                        ((Button)ctrl).Click += new EventHandler(SaveClicked);
                    }
                    else if (ctrl is LinkButton)
                    {
                        ((LinkButton)ctrl).Click += new EventHandler(SaveClicked);
                    }
                    else if (ctrl is ImageButton)
                    {
                        ((ImageButton)ctrl).Click += new ImageClickEventHandler(SaveClicked);
                    }
                }
            }
        }
    }
}
