/*
 * Builds the license dialog. It shows the installation code from Licenses.Current and lets the
 * user copy it or open a prefilled mail request. It accepts a pasted or imported serial, which it
 * activates, or it starts a trial. The form closes with DialogResult.OK only after a successful
 * activation or trial start, and failures are written to the status label. UpdateText refreshes
 * the caption, status and instructions on every L.Changed until disposal. TermsForm shows
 * Licenses.Terms, and LicenseMail turns a provider key plus the installation code into a mailto or
 * webmail compose URL.
 */
using TotalScreenCatcher.Licensing;
using System.Diagnostics;
using System.IO;
namespace TotalScreenCatcher;
internal sealed class LicenseForm:Form
{
 readonly TextBox code,serial;readonly Label status,instructions;readonly CheckBox accepted;readonly ContextMenuStrip mailMenu=new();readonly Button request;readonly LinkLabel email;
 public LicenseForm()
 {
  Text=L.T("Licencia")+" · Total Screen Catcher";AppTheme.Window(this);AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;MaximizeBox=false;
  var stack=AppTheme.Stack(18);stack.Dock=DockStyle.Fill;
  stack.Controls.Add(AppTheme.Text(L.T("Licencia"),620,18,true));
  // Starts empty; UpdateText fills it with the current license description, and the button
  // handlers later overwrite it with results or errors.
  status=AppTheme.Text("",620,10,true);stack.Controls.Add(status);
  stack.Controls.Add(AppTheme.Text(L.T("Código de instalación"),620,10,true));
  var codeRow=AppTheme.Row();code=new TextBox{ReadOnly=true,Text=Licenses.Current.InstallationCode};AppTheme.Input(code,435);code.Margin=new Padding(0,6,10,0);
  // Clipboard failures are caught and reported in the status label instead of escaping the click
  // handler.
  var copy=new Button{Text=L.T("Copiar código")};AppTheme.Button(copy);copy.Click+=(_,_)=>{try{Clipboard.SetText(code.Text);}catch{status.Text=L.T("No se pudo completar");}};
  codeRow.Controls.Add(code);codeRow.Controls.Add(copy);stack.Controls.Add(codeRow);
  instructions=AppTheme.Text("",620,9,italic:true);stack.Controls.Add(instructions);
  email=new LinkLabel{Text="soporte@ventas.example",AutoSize=true,Font=new Font("Segoe UI",9,FontStyle.Bold),LinkColor=AppTheme.Accent,Margin=new Padding(0,0,0,6)};
  stack.Controls.Add(email);
  request=new Button{Text=L.T("Solicitar licencia e informar un pago por email")};AppTheme.Button(request);request.MaximumSize=new Size(620,0);
  // Clears the menu on each open before adding items, so repeated clicks do not stack duplicate
  // items or handlers.
  void OpenMailMenu(Control anchor)
  {
   mailMenu.Items.Clear();
   // Each item's handler captures its provider key. The "default" key is shown with a localized
   // label, but Compose still receives the raw key.
   foreach(var provider in new[]{"default","Gmail","Hotmail","Yahoo","Outlook"})
    mailMenu.Items.Add(provider=="default"?L.T("Aplicación de correo predeterminada"):provider).Click+=(_,_)=>{try{Process.Start(new ProcessStartInfo(LicenseMail.Compose(provider,code.Text)){UseShellExecute=true});}catch{MessageBox.Show(this,L.T("No se pudo abrir el correo. Copiá el código y escribinos a:")+" soporte@ventas.example",Text);}};
   mailMenu.Show(anchor,new Point(0,anchor.Height));
  }
  // The request button and the email link open the same menu. mailMenu is never added to Controls,
  // so it is disposed here with the form.
  request.Click+=(_,_)=>OpenMailMenu(request);email.LinkClicked+=(_,_)=>OpenMailMenu(email);Disposed+=(_,_)=>mailMenu.Dispose();
  stack.Controls.Add(request);
  stack.Controls.Add(AppTheme.Text(L.T("Pegá el serial recibido por correo o importá el archivo de licencia."),620,9));
  // The 16384 limit matches the byte-size check applied to imported files.
  serial=new TextBox{Multiline=true,Size=new Size(620,82),MaxLength=16384,ScrollBars=ScrollBars.Vertical};stack.Controls.Add(serial);
  accepted=new CheckBox{Text=L.T("Acepto los términos de la licencia.")};AppTheme.Check(accepted);stack.Controls.Add(accepted);
  var actions=AppTheme.Row();
  var activate=new Button{Text=L.T("Activar")};AppTheme.Button(activate,true);activate.Click+=(_,_)=>{
   try
   {
    var result=Licenses.Current.Import(serial.Text,accepted.Checked);
    // Any LicenseError not listed, valid or not, falls to the generic invalid message.
    status.Text=result switch{LicenseError.None=>L.T("Licencia activada."),LicenseError.WrongInstallation=>L.T("La licencia pertenece a otra instalación."),LicenseError.Expired=>L.T("La licencia venció."),LicenseError.UnsupportedVersion=>L.T("La licencia no cubre esta versión."),_=>L.T("Licencia inválida o alterada.")};
    if(result==LicenseError.None){DialogResult=DialogResult.OK;Close();}
   }catch(InvalidOperationException exception){status.Text=exception.Message;}
   catch{status.Text=L.T("No se pudo guardar la activación. Revisá los permisos de tu usuario.");}
  };
  // A cancelled dialog leaves the serial untouched. Files larger than 16384 bytes raise
  // IOException, which is caught with read errors. Importing only fills the text box; activation
  // still needs Activar.
  var import=new Button{Text=L.T("Importar archivo")};AppTheme.Button(import);import.Click+=(_,_)=>{using var dialog=new OpenFileDialog{Filter=L.T("Archivo de licencia")+"|*.tsclicense",CheckFileExists=true};if(dialog.ShowDialog(this)==DialogResult.OK)try{if(new FileInfo(dialog.FileName).Length>16384)throw new IOException();serial.Text=File.ReadAllText(dialog.FileName);}catch{status.Text=L.T("No se pudo importar el archivo de licencia.");}};
  var terms=new Button{Text=L.T("Términos de licencia")};AppTheme.Button(terms);terms.Click+=(_,_)=>new TermsForm().ShowDialog(this);
  actions.Controls.Add(activate);actions.Controls.Add(import);actions.Controls.Add(terms);stack.Controls.Add(actions);
  // Enabled is computed once, when the form is built, from whether the trial has not yet started.
  var trial=new Button{Text=L.T("Comenzar prueba de 15 días"),Enabled=Licenses.Current.Status.Kind==LicenseKind.NotStarted};AppTheme.Button(trial);trial.Click+=(_,_)=>{
   try{Licenses.Current.StartTrial(accepted.Checked);DialogResult=DialogResult.OK;Close();}
   catch(InvalidOperationException exception){status.Text=exception.Message;}catch{status.Text=L.T("No se pudo guardar la activación. Revisá los permisos de tu usuario.");}
  };stack.Controls.Add(trial);
  stack.Controls.Add(AppTheme.Text(L.T("La prueba cuenta días corridos, también cuando la app está cerrada. Al vencer podrás guardar trabajos existentes, pero no iniciar nuevas capturas."),620,9,italic:true));
  // Calls UpdateText immediately so that status and instructions are filled before the first
  // display.
  Controls.Add(stack);UpdateText();L.Changed+=UpdateText;Disposed+=(_,_)=>L.Changed-=UpdateText;
 }
 /// <summary>
 /// Resets status, so a language change replaces any error message shown there.
 /// </summary>
 void UpdateText(){Text=L.T("Licencia")+" · Total Screen Catcher";status.Text=LicensePresentation.Describe(Licenses.Current.Status);instructions.Text=L.T("Enviá el código de instalación y la referencia de pago al siguiente correo. La confirmación y entrega se hacen manualmente.");}
}
internal sealed class TermsForm:Form
{
 readonly RichTextBox body;
 public TermsForm()
 {
  AppTheme.Window(this);Size=new(800,620);MinimumSize=new(650,480);
  body=new RichTextBox{ReadOnly=true,Dock=DockStyle.Fill,Font=new("Segoe UI",10),BackColor=Color.White,DetectUrls=false};
  var close=new Button{Text=L.T("Cerrar"),Dock=DockStyle.Bottom};AppTheme.Button(close);close.Click+=(_,_)=>Close();
  Controls.Add(body);Controls.Add(close);UpdateText();L.Changed+=UpdateText;Disposed+=(_,_)=>L.Changed-=UpdateText;
 }
 /// <summary>
 /// Re-reads Licenses.Terms on each language change.
 /// </summary>
 void UpdateText(){Text=L.T("Términos de licencia");body.Text=Licenses.Terms;}
}
internal static class LicenseMail
{
 /// <summary>
 /// Subject and body are localized and URL-escaped. Hotmail and Outlook share one URL. An unknown
 /// key throws ArgumentOutOfRangeException, which the menu handler catches.
 /// </summary>
 public static string Compose(string provider,string installation)
 {
  var to=Uri.EscapeDataString("soporte@ventas.example");var subject=Uri.EscapeDataString(L.T("Solicitar licencia e informar un pago por email"));
  var body=Uri.EscapeDataString(L.F("Solicito licencia de Total Screen Catcher. Código: {0}. Referencia de pago:",installation));
  return provider switch
  {
   "default"=>$"mailto:soporte@ventas.example?subject={subject}&body={body}",
   "Gmail"=>$"https://mail.google.com/mail/?view=cm&fs=1&to={to}&su={subject}&body={body}",
   "Hotmail" or "Outlook"=>$"https://outlook.live.com/mail/deeplink/compose?to={to}&subject={subject}&body={body}",
   "Yahoo"=>$"https://compose.mail.yahoo.com/?to={to}&subject={subject}&body={body}",
   _=>throw new ArgumentOutOfRangeException(nameof(provider))
  };
 }
}
