/*
 * Shows fixed informational markup in the web part's editor pane; both sync and apply leave every
 * web part property untouched.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace LorleTix
{
    public class MyEditor : EditorPart
    {
        /// <summary>
        /// Writes raw markup rather than child controls, so the pane has no inputs for ApplyChanges
        /// to read.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("Chart Web Part<br>&copy; 2024 <a href='http://www.fabrikam.example/sharepoint' title='Fabrikam Labs Sharepoint Homepage'>FABRIKAM LABS</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.65</span>");
            writer.Write("&nbsp;<a href='http://www.fabrikam.example/apps/page.asp?Q=5910' target=_blank>(Details..)</a>");
        }

        public override void SyncChanges()
        {
           // Not used because edit part shows only information.
        }

        public override bool ApplyChanges()
        {
            // Returning true reports the apply as successful, since there is nothing to save.
            return true;
        }
    }

}
