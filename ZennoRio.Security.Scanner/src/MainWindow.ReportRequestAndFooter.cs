/*
 * Drives the pro forma invoice request shown in the scanner window and builds parts of its
 * hand-drawn artwork, footer and call-to-action card. RunReportRequest records a request through
 * api, polls it until its document is ready, and then keeps the PDF bytes and file name for the
 * download button. The busy, closed and generation fields are shared across calls, so a run whose
 * generation has changed stops without touching the view. The footer is rebuilt once in code by
 * re-parenting existing XAML elements, and later calls only restyle it per screen. The
 * call-to-action card switches between three width layouts.
 */
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ZennoRio.SecurityCheck.Collectors;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using ZennoRio.Security.Scanner;
using ZennoRio.Security.Engine;
using System.IO;
using System.Text.Json;
using System.Net.Mail;

namespace ZennoRio.Security.Scanner {
public partial class MainWindow:Window{
/// <summary>
/// Returns at once while a run is busy or the dialog is closed. The captured generation marks this
/// run, and every later UI change is checked against it.
/// </summary>
internal async Task RunReportRequest(){
if(reportRequestBusy||reportRequestClosed)return;
var generation=reportRequestGeneration;
reportRequestBusy=true;reportRequestRecorded=false;ReportRequestButton.IsEnabled=false;
DownloadProformaButton.Visibility=Visibility.Collapsed;
// One 90-second budget covers the first send and all polling, and running out surfaces as
// OperationCanceledException in the catch.
reportRequestCancellation=new CancellationTokenSource(TimeSpan.FromSeconds(90));
var cancellation=reportRequestCancellation;
SetReportRequestView("sending");RefreshGlowMotion();
try{
var request=await api.RecordReportRequest(cancellation.Token);
if(reportRequestClosed||generation!=reportRequestGeneration)return;
if(request["requestStatus"]?.GetValue<string>()!="RECORDED")throw new InvalidDataException("REPORT_REQUEST_UNCONFIRMED");
reportRequestRecorded=true;SetReportRequestView("preparing");
// Polls every 1.5 seconds until the status is READY. FAILED throws, but reportRequestRecorded
// stays true, which is why that message says the request remains recorded.
while(request["documentStatus"]?.GetValue<string>()!="READY"){
if(request["documentStatus"]?.GetValue<string>()=="FAILED")throw new InvalidOperationException(T("Predračun trenutno nije spreman. Vaš zahtjev ostaje evidentiran.","Predračun trenutno nije spreman. Vaš zahtev ostaje evidentiran.","The invoice is not ready. Your request remains recorded."));
await Task.Delay(1500,cancellation.Token);
request=await api.ReadReportRequest(cancellation.Token);
if(reportRequestClosed||generation!=reportRequestGeneration)return;
}
var proforma=ScannerProforma.Read(request);proformaPdf=proforma.Bytes;proformaName=proforma.FileName;
DownloadProformaButton.Content=T("Preuzmi predračun","Preuzmi predračun","Download pro forma invoice");
DownloadProformaButton.Visibility=Visibility.Visible;
SetReportRequestView("ready");
}catch(Exception error){
// Only the current, open run re-enables the button. A timeout gets its own wording, and any other
// error is shown through Safe.
if(!reportRequestClosed&&generation==reportRequestGeneration){ReportRequestButton.IsEnabled=true;SetReportRequestView("error",error is OperationCanceledException?T("Potvrda predračuna još nije stigla. Provjerite vezu ili kasnije provjerite isti zahtjev.","Potvrda predračuna još nije stigla. Proverite vezu ili kasnije proverite isti zahtev.","The invoice is not confirmed yet. Check your connection or check the same request later."):Safe(error));}
}finally{
// Each run disposes its own source, but clears the field only if a newer run has not already
// replaced it. Busy is reset only for the current generation.
cancellation.Dispose();
if(ReferenceEquals(reportRequestCancellation,cancellation))reportRequestCancellation=null;
if(generation==reportRequestGeneration){reportRequestBusy=false;RefreshReportRequestMotion();RefreshGlowMotion();}
}}
void InitializeStrictReferenceArtwork(){
InitializeReferenceFooter();
ReferenceConfigurationIcon.Content=Outline("M2,3 L22,3 22,17 2,17 Z M12,17 L12,22 M6,22 L18,22",27,"#0073FF");
ReferenceHeaderDeviceIcon.Content=Outline("M2,3 L22,3 22,17 2,17 Z M12,17 L12,22 M6,22 L18,22",23,"#0073FF");
ReferenceResultDeviceIcon.Content=Outline("M2,3 L22,3 22,17 2,17 Z M12,17 L12,22 M6,22 L18,22",29,"#0073FF");
ReferenceResultPhoneIcon.Content=PhoneArtwork(23,"#0073FF");
ReferenceCompanyBenefitIcon1.Content=IconBadge("");
ReferenceCompanyBenefitIcon2.Content=IconBadge("");
DrawGaugeArc(140,195,315,"#73B6FF",1.4);DrawGaugeArc(136,0,32,"#94DD27",3);
DrawGaugeArc(145,88,163,"#A7E431",1.2);DrawGaugeArc(128,213,343,"#D1E8FC",2);
// Places each dot on a circle centred at (150,150), with the angle measured clockwise from the
// top. For 315° at radius 140, sin is −0.707 and cos is 0.707, so the centre lands at (51,51) and
// the top-left of the 6-pixel dot at (48,48).
foreach((double Angle,double Radius,string Color,double Diameter)in new[]{(315,140,"#076BFF",6),(225,140,"#76BCFF",6),(32,136,"#8DCD24",7),(135,145,"#8DD72A",8)}){
double radians=Angle*Math.PI/180.0;
var dot=new Shapes.Ellipse{Width=Diameter,Height=Diameter,Fill=ColorBrush(Color)};
Canvas.SetLeft(dot,150+Radius*Math.Sin(radians)-Diameter/2);
Canvas.SetTop(dot,150-Radius*Math.Cos(radians)-Diameter/2);
ReferenceGaugeArtwork.Children.Add(dot);
}}
void InitializeReferenceFooter(){
// Each WPF element can have only one parent, so the three XAML footer elements are removed from
// their grid before they are placed in new panels.
var layout=(Grid)ReferenceScannerFooter.Child;layout.Children.Remove(FooterCaption);layout.Children.Remove(FooterSupport);layout.Children.Remove(FooterLegal);
// These grid placements belong to the old layout and would misplace the elements in the new grid,
// so they are cleared.
FooterLegal.ClearValue(Grid.RowProperty);FooterLegal.ClearValue(Grid.ColumnSpanProperty);FooterSupport.ClearValue(Grid.ColumnProperty);
FooterSupport.FontSize=14;FooterLegal.FontSize=12;
FooterCaption.FontSize=17;
// The left column takes the remaining width, and the right column sizes to the support and legal
// block.
var footer=new Grid();footer.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});footer.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
var start=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
referenceFooterBrand=new TextBlock{Text="ZennoRio Skener",FontSize=20,FontWeight=FontWeights.Medium,Foreground=ColorBrush("#10265B")};
start.Children.Add(referenceFooterBrand);start.Children.Add(FooterCaption);
var end=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
var support=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
support.Children.Add(PhoneArtwork(21,"#17315F"));FooterSupport.Margin=new Thickness(13,0,0,0);support.Children.Add(FooterSupport);
end.Children.Add(support);end.Children.Add(FooterLegal);Grid.SetColumn(end,1);
footer.Children.Add(start);footer.Children.Add(end);ReferenceScannerFooter.Child=footer;}
/// <summary>
/// Screens 0 and 1 show the brand with a 15-point caption and 14-pixel vertical padding. Later
/// screens hide it and shrink these to 13 and 5.
/// </summary>
void SetReferenceFooterScreen(int active){if(referenceFooterBrand!=null)referenceFooterBrand.Visibility=active<2?Visibility.Visible:Visibility.Collapsed;FooterCaption.FontSize=active<2?15:13;ReferenceScannerFooter.Padding=new(25,active<2?14:5,25,active<2?14:5);}
void ApplyStrictReferenceLocale(){
HeaderSubtitle.Text=T("Provjerite danas. Bezbjedniji sutra.","Proverite danas. Bezbedniji sutra.","Check today. Safer tomorrow.");
}
void UpdateTeamCtaText(){
TeamCtaEyebrow.Text=T("ZENNORIO · VAŠ SAJBER TIM","ZENNORIO · VAŠ SAJBER TIM","ZENNORIO · YOUR CYBERSECURITY TEAM");
TeamCtaTitle.Text=T("Sigurnija firma. Brži računari.","Sigurnija firma. Brži računari.","Safer business. Faster computers.");
TeamCtaBody.Text=T("Podesite i ubrzajte računare, uvedite bezbjednosne mjere u skladu sa ISO/IEC 27001 i smanjite rizik od ransomware napada.","Podesite i ubrzajte računare, uvedite bezbednosne mere u skladu sa ISO/IEC 27001 i smanjite rizik od ransomware napada.","Configure and optimize your computers, introduce security measures aligned with ISO/IEC 27001, and reduce the risk of ransomware attacks.");
TeamCtaRansomwareChip.Text=T("Ransomware zaštita","Ransomware zaštita","Ransomware protection");TeamCtaMaintenanceChip.Text=T("IT održavanje","IT održavanje","IT maintenance");
TeamCtaContactTitle.Text=T("Pozovite naš sajber tim","Pozovite naš sajber tim","Call our cybersecurity team");
if(TeamCtaPhoneIcon.Content==null)TeamCtaPhoneIcon.Content=PhoneArtwork(23,"#07112E");
// Contact details come from SupportCountryCode. Only "RS" selects the first set, and any other
// value gets the second.
bool serbian=SupportCountryCode=="RS";TeamCtaPhone.Text=serbian?"060 000 0000":"067 000 000";TeamCtaEmail.Text=serbian?"info@support-rs.example":"info@support-me.example";
}
void TeamCtaSizeChanged(object sender,SizeChangedEventArgs e){
// Skips calls that arrive before the named parts exist or while the width is zero.
if(TeamCtaGrid==null||TeamCtaContact==null||e.NewSize.Width<=0)return;
// Below 680 pixels the layout is narrow, and below 940 it is medium. At 800 pixels it is medium
// only: padding 24, contact column 250, title 26 and phone 27.
bool narrow=e.NewSize.Width<680,medium=e.NewSize.Width<940;
TeamCtaCard.Padding=new(medium?24:30,28,medium?24:30,28);
// Below the reference width, the same content stacks naturally without clipping.
TeamCtaGrid.ColumnDefinitions[1].Width=new GridLength(narrow?0:24);TeamCtaGrid.ColumnDefinitions[2].Width=new GridLength(narrow?0:medium?250:280);
// In the narrow layout the contact block moves under the text in row 1, spans all three columns
// and gains a 16-pixel top gap.
Grid.SetColumn(TeamCtaContact,narrow?0:2);Grid.SetRow(TeamCtaContact,narrow?1:0);Grid.SetColumnSpan(TeamCtaContact,narrow?3:1);TeamCtaContact.Margin=narrow?new(0,16,0,0):new(0);
TeamCtaTitle.FontSize=narrow?24:medium?26:29;TeamCtaTitle.ClearValue(TextBlock.LineHeightProperty);TeamCtaBody.FontSize=narrow?14:15;TeamCtaBody.LineHeight=22;TeamCtaPhone.FontSize=medium?27:31;
}
}
}
