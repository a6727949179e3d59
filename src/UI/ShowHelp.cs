/*
 * Modal help dialog that shows rich-text help in a read-only box, with an OK button that closes it
 * with DialogResult.OK.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.UI;

public class ShowHelp
    : Form
{
    public ShowHelp(string text)
    {
        InitializeComponent();
        // Runs after InitializeComponent, replacing the placeholder text set there. The string
        // must be valid RTF, or RichTextBox throws ArgumentException.
        helpText.Rtf = text;
    }

    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "components", Justification = "Reviewed. Suppression is OK here.")]
    private IContainer components;
    /// <summary>
    /// OKButton carries DialogResult.OK, so clicking it closes the form when it is shown with
    /// ShowDialog.
    /// </summary>
    private System.Windows.Forms.Button OKButton;
    private System.Windows.Forms.RichTextBox helpText;

    /// <summary>
    /// Frees the designer container only on explicit disposal, then lets the base release the
    /// form's own handles.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Control layout, text and sizes come from the form's resources through ApplyResources, and
    /// the control box, icon and taskbar entry are hidden.
    /// </summary>
    private void InitializeComponent()
    {
        ComponentResourceManager resources = new(typeof(ShowHelp));
        this.OKButton = new System.Windows.Forms.Button();
        this.helpText = new System.Windows.Forms.RichTextBox();
        SuspendLayout();
        // 
        // OKButton
        // 
        this.OKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
        resources.ApplyResources(this.OKButton, "OKButton");
        this.OKButton.Name = "OKButton";
        this.OKButton.UseVisualStyleBackColor = true;
        // 
        // helpText
        // 
        this.helpText.BackColor = System.Drawing.Color.White;
        resources.ApplyResources(this.helpText, "helpText");
        this.helpText.Name = "helpText";
        this.helpText.ReadOnly = true;
        this.helpText.Text = Resources.ProgressIdle;
        // 
        // ShowHelp
        // 
        resources.ApplyResources(this, "$this");
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ControlBox = false;
        this.Controls.Add(this.helpText);
        this.Controls.Add(this.OKButton);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Name = "ShowHelp";
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        ResumeLayout(false);
    }
}
