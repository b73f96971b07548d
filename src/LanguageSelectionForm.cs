/*
 * Modal dialog that lists UiText.Languages in a read-only drop-down with the first entry
 * preselected; pressing OK or Enter saves the chosen language's code through UiText.Save and
 * closes the dialog with DialogResult.OK.
 */
namespace Peldevik.DragRacing.Local; internal sealed class LanguageSelectionForm:Form
{private readonly ComboBox _language=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
public LanguageSelectionForm(){Text="Language / Langue";StartPosition=FormStartPosition.CenterScreen;Size=new Size(420,190);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;BackColor=Color.FromArgb(18,18,18);ForeColor=Color.White;
Controls.Add(new Label{Text="Choose application language / Choisissez la langue",Location=new Point(18,18),Size=new Size(360,24),ForeColor=Color.White});
_language.Location=new Point(18,54);_language.Size=new Size(360,30);foreach(var x in UiText.Languages)_language.Items.Add(x);_language.DisplayMember=nameof(AppLanguage.NativeName);_language.SelectedIndex=0;Controls.Add(_language);
var ok=new Button{Text="OK",Location=new Point(288,100),Size=new Size(90,34),DialogResult=DialogResult.OK};
ok.Click+=(_,_)=>{if(_language.SelectedItem is AppLanguage l)UiText.Save(l.Code);};
Controls.Add(ok);AcceptButton=ok;AppTheme.Apply(this);}
}
