/*
 * This part of the main window restores a previously confirmed company association and its saved
 * questionnaire answers, handles the report, proforma download, upload retry, cancel and close
 * actions, and turns exceptions and risk codes into localized messages. It also draws the score
 * arc and the segmented ring, builds the decorative artwork and icons, fills the localized texts
 * and adapts the layout to the window size. Most texts are passed to T as three variants, and the
 * two Serbian variants can differ in spelling. Several members share window fields: associated,
 * inherited, inheritedAnswers, finalCode and active. RestoreAssociation must set inherited before
 * the saved answers are applied, so the question boxes are disabled correctly.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Markup;
namespace ZennoRio.Security.Scanner;
public partial class MainWindow : Window {
 /// <summary>
 /// Keeps only the string-valued entries of questionnaireAnswers, keyed by question code, and drops
 /// numbers, objects and nulls. If the property is missing or is not an object, inheritedAnswers
 /// becomes null, so no selections are restored. It then applies the answers straight away.
 /// </summary>
 private void ReadInheritedAnswers(JsonObject summary) { inheritedAnswers = summary["questionnaireAnswers"] is JsonObject saved ? saved.Where(p => p.Value is JsonValue v && v.TryGetValue(out string _)).ToDictionary(p => p.Key, p => p.Value!.GetValue<string>()) : null; ApplyInheritedQuestions(); }
 /// <summary>
 /// Answers match an item by its Tag, the option code. An answer that matches no item leaves the
 /// selection null. Inherited questions are dimmed and disabled so
 /// they cannot be edited.
 /// </summary>
 private void ApplyInheritedQuestions() { Questions.Visibility = Visibility.Visible; Questions.Opacity = inherited ? .55 : 1; foreach (var q in questions) { q.Box.IsEnabled = !inherited; if (inheritedAnswers?.TryGetValue(q.Code, out var saved) == true) q.Box.SelectedItem = q.Box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == saved); } if (inherited) QuestionnaireHint.Text = T("Pitanja su već odgovorena. Preuzeli smo sačuvane odgovore vaše firme.", "Pitanja su već odgovorena. Preuzeli smo sačuvane odgovore vaše firme.", "Questions already answered. Your company's saved answers have been loaded."); RefreshAdaptive(); }
 /// <summary>
 /// Because the handler is async void, any exception that RunReportRequest lets escape goes to the
 /// dispatcher instead of to the caller.
 /// </summary>
 private async void RequestReport(object sender, RoutedEventArgs e) => await RunReportRequest();
 /// <summary>
 /// Does nothing until both the PDF bytes and the file name are set. Cancelling the dialog writes
 /// nothing, and a failed write is shown through Safe in the report status text.
 /// </summary>
 private void DownloadProforma(object sender, RoutedEventArgs e) { if (proformaPdf is null || proformaName is null) return; var d = new Microsoft.Win32.SaveFileDialog { Filter = "PDF dokument|*.pdf", FileName = proformaName, DefaultExt = ".pdf", AddExtension = true }; if (d.ShowDialog(this) == true) try { File.WriteAllBytes(d.FileName, proformaPdf); } catch (Exception ex) { ReportRequestStatus.Text = Safe(ex); } }
 /// <summary>
 /// Resumes a completed check only for the same company. A newScan request fails at once. The Cloud
 /// summary must report associated as true and return a companyCode equal to api.ResumeCompanyCode.
 /// The InvalidOperationException and InvalidDataException thrown here carry user-facing text,
 /// which Safe shows unchanged.
 /// </summary>
 private async Task RestoreAssociation(bool newScan) {
  if (newScan) throw new InvalidOperationException("A completed check requires a new scan action.");
  var summary = await api.AssociationSummary(CancellationToken.None);
  // A missing associated flag or a false one both fail here, because the null-conditional result
  // is compared with true.
  if (summary["associated"]?.GetValue<bool>() != true) throw new InvalidDataException(T("Firma prethodne provjere nije potvrđena u Cloud-u.", "Firma prethodne provere nije potvrđena u Cloud-u.", "The previous company association is not confirmed in Cloud."));
  var code = summary["companyCode"]?.GetValue<string>() ?? throw new InvalidDataException(T("Kod firme nije dostupan.", "Kod firme nije dostupan.", "The company code is unavailable."));
  if (code != api.ResumeCompanyCode) throw new InvalidDataException(T("Kod firme se ne podudara sa sačuvanom provjerom.", "Kod firme se ne podudara sa sačuvanom proverom.", "The company code does not match the saved check."));
  // Sets inherited from the resumed check before ReadInheritedAnswers runs, so the boxes are
  // dimmed and disabled in the same pass that selects the saved answers.
  CompanyCode.Text = code; ExistingCompany.IsChecked = true; ApplyCompanyProfile(summary); Location.Text = summary["locationName"]?.GetValue<string>() ?? ""; associated = true; inherited = api.ResumeQuestionnaireRecorded; finalCode = code; ReadInheritedAnswers(summary);
  ApplyInheritedQuestions(); }
 /// <summary>
 /// The button is disabled while the upload retry and the result display run, and the finally block
 /// enables it again on either outcome. On failure, a retryable upload gets a message with the API
 /// error code, or UPLOAD_UNAVAILABLE when there is none. Other errors go through Safe, and the
 /// button is hidden when no retry is possible.
 /// </summary>
 private async void Retry(object sender, RoutedEventArgs e) { RetryButton.IsEnabled = false; try { await api.Retry(CancellationToken.None); await ShowResult(CancellationToken.None); } catch (Exception ex) { Status.Text = api.CanRetryUpload ? T("Slanje nije završeno. Sačuvani rezultat je bezbjedan za ponovni pokušaj.\nKod: " + (api.SafeErrorCode ?? "UPLOAD_UNAVAILABLE"), "Slanje nije završeno. Sačuvani rezultat je bezbedan za ponovni pokušaj.\nKod: " + (api.SafeErrorCode ?? "UPLOAD_UNAVAILABLE"), "Upload did not complete. The saved result can be retried safely.\nCode: " + (api.SafeErrorCode ?? "UPLOAD_UNAVAILABLE")) : Safe(ex); RetryButton.Visibility = api.CanRetryUpload ? Visibility.Visible : Visibility.Collapsed; } finally { RetryButton.IsEnabled = true; } }
 /// <summary>
 /// Cancelling only signals the running check. With no check active, active is null and the click
 /// has no effect.
 /// </summary>
 private void Cancel(object sender, RoutedEventArgs e) => active?.Cancel();
 /// <summary>
 /// The window closes freely when no check is running. Otherwise the user is asked first: answering
 /// No keeps the window open, and answering Yes cancels the check and lets the close continue.
 /// </summary>
 private void OnClosing(object sender, CancelEventArgs e) { if (active == null) return; if (MessageBox.Show("Provjera je u toku. Želite li da je otkažete i zatvorite?", "ZennoRio Security Scanner", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) e.Cancel = true; else active.Cancel(); }
 /// <summary>
 /// Any risk code other than the four known ones, including an empty one, gets the neutral
 /// assessment-completed label.
 /// </summary>
 private string RiskLabel(string value) => value switch { "GOOD" => T("Dobro stanje", "Dobro stanje", "Good status"), "ATTENTION" => T("Potrebna je pažnja", "Potrebna je pažnja", "Attention required"), "HIGH_RISK" => T("Potrebna prioritetna sanacija", "Potrebna prioritetna sanacija", "Priority remediation required"), "CRITICAL" => T("Kritično stanje", "Kritično stanje", "Critical status"), _ => T("PROCJENA ZAVRŠENA", "PROCENA ZAVRŠENA", "ASSESSMENT COMPLETED") };
 /// <summary>
 /// The cases are tried in order, so a ScannerApiException always shows its own code, even if its
 /// failure-log code would match a later case. InvalidDataException and InvalidOperationException
 /// pass their message through as it is. Any other exception gets a generic text with its
 /// failure-log code and points to the local scanner-errors.log.
 /// </summary>
 private string Safe(Exception ex) => ex switch { ScannerApiException s => T("Cloud zahtjev nije prihvaćen. Kod: " + s.Code, "Cloud zahtev nije prihvaćen. Kod: " + s.Code, "Cloud request rejected. Code: " + s.Code), _ when ScannerFailureLog.Code(ex) is "SCANNER_INSTALLATION_REQUIRED" or "SCANNER_INSTALLATION_INVALID" => T("Instalacija Skenera nije potpuna. Ponovo pokrenite instalaciju.", "Instalacija Skenera nije potpuna. Ponovo pokrenite instalaciju.", "Scanner installation is incomplete. Run the installer again."), _ when ScannerFailureLog.Code(ex) == "IDENTITY_PEER_INVALID" => T("Povezivanje računara nije potvrđeno. Provjerite instalaciju Skenera.", "Povezivanje računara nije potvrđeno. Proverite instalaciju Skenera.", "Computer association was not confirmed. Check the Scanner installation."), _ when ScannerFailureLog.Code(ex) == "DEVICE_HINT_NOT_SAVED" => T("Veza sa firmom nije sačuvana na ovom računaru. Pokušajte povezivanje ponovo.", "Veza sa firmom nije sačuvana na ovom računaru. Pokušajte povezivanje ponovo.", "Company association was not saved on this computer. Try connecting again."), _ when ScannerFailureLog.Code(ex) == "WINDOWS_APPROVAL_CANCELLED" => T("Windows administratorska potvrda je otkazana. Provjera nije pokrenuta.", "Windows administratorska potvrda je otkazana. Provera nije pokrenuta.", "Windows administrator approval was cancelled. The check did not start."), _ when ScannerFailureLog.Code(ex) == "IDENTITY_HELPER_EXITED" => T("Pomoćni modul za vezivanje računara se prerano zatvorio. Kod: IDENTITY_HELPER_EXITED", "Pomoćni modul za vezivanje računara se prerano zatvorio. Kod: IDENTITY_HELPER_EXITED", "The computer association helper exited early. Code: IDENTITY_HELPER_EXITED"), _ => ex is InvalidDataException or InvalidOperationException ? ex.Message : T("Provjera nije završena. Kod: " + ScannerFailureLog.Code(ex) + ". Detalji su u lokalnom scanner-errors.log.", "Provera nije završena. Kod: " + ScannerFailureLog.Code(ex) + ". Detalji su u lokalnom scanner-errors.log.", "Check did not complete. Code: " + ScannerFailureLog.Code(ex) + ". See the local scanner-errors.log.") };
 /// <summary>
 /// Draws a clockwise arc on a circle with centre (95,95) and radius 77, starting at the top point
 /// (95,18). Null, NaN, infinite, zero, negative and above-100 values return null, which leaves no
 /// arc. A score of 100 becomes a full ellipse, because an arc whose end equals its start would
 /// draw nothing. For example, 25 gives an angle of π/2 and ends at (172,95). A score of 75 ends at
 /// (18,95) and sets the large-arc flag, since the arc passes the halfway point of 50.
 /// </summary>
 internal static Geometry? RefinedScoreGeometry(double? value) { if (value is not { } score || !double.IsFinite(score) || score <= 0 || score > 100) return null; if (score == 100) return new EllipseGeometry(new Point(95, 95), 77, 77); double angle = score / 100 * 2 * Math.PI; var figure = new PathFigure { StartPoint = new Point(95, 18), IsClosed = false }; figure.Segments.Add(new ArcSegment(new Point(95 + 77 * Math.Sin(angle), 95 - 77 * Math.Cos(angle)), new Size(77, 77), 0, score > 50, SweepDirection.Clockwise, true)); return new PathGeometry(new[] { figure }); }
 /// <summary>
 /// A null geometry from RefinedScoreGeometry clears the arc, but the stroke colour and the glow
 /// are still refreshed.
 /// </summary>
 private void UpdateAcceptedScoreRing(double? value, string color) { ResultScoreArc.Data = RefinedScoreGeometry(value); ResultScoreArc.Stroke = ColorBrush(color); RefreshGlowMotion(); }
 /// <summary>
 /// Puts the monogram in the sidebar and empties CompanyFlow, so the company view shows no flow
 /// artwork.
 /// </summary>
 private void InitializeAcceptedAppearance() {
  InitializeStrictReferenceArtwork();
  SidebarFlow.Content = FadedWpMonogram();
  CompanyFlow.Content = null;
 }
 /// <summary>
 /// Draws three Bézier curves and three 6-pixel dots on a fixed 240×145 canvas. The Viewbox with
 /// Uniform stretch scales the whole drawing without distortion. The dot coordinates set each dot's
 /// top-left corner, not its centre.
 /// </summary>
 private static FrameworkElement AcceptedFlow() { var c = new Canvas { Width = 240, Height = 145 }; foreach (var (data, color) in new[] { ("M 10,110 C 80,30 145,155 230,36", "#76B5FF"), ("M 12,125 C 100,70 154,120 220,28", "#BAED61"), ("M 20,74 C 85,24 162,112 220,65", "#D1E5FF") }) c.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(data), Stroke = ColorBrush(color), StrokeThickness = 1.2 }); foreach (var (x, y) in new[] { (20.0, 102.0), (110.0, 84.0), (220.0, 46.0) }) { var nodeArt = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = ColorBrush("#1675FF") }; Canvas.SetLeft(nodeArt, x); Canvas.SetTop(nodeArt, y); c.Children.Add(nodeArt); } return new Viewbox { Child = c, Stretch = Stretch.Uniform }; }
 /// <summary>
 /// At a composition width of 760 or more, the promo column is shown with a 16-pixel gap and a 0.9*
 /// share. Below that width, the gap and the promo column drop to zero. The form column keeps 2.6*
 /// in both cases, and the handler returns early while CompanyPromo is still null.
 /// </summary>
 private void CompanyCompositionSizeChanged(object sender, SizeChangedEventArgs e) { if (CompanyPromo == null) return; bool promo = CompanyComposition.ActualWidth >= 760; CompanyPromo.Visibility = promo ? Visibility.Visible : Visibility.Collapsed; CompanyComposition.ColumnDefinitions[1].Width = new GridLength(promo ? 16 : 0); CompanyComposition.ColumnDefinitions[2].Width = promo ? new GridLength(.9, GridUnitType.Star) : new GridLength(0); CompanyComposition.ColumnDefinitions[0].Width = new GridLength(2.6, GridUnitType.Star); }
 /// <summary>
 /// Refreshes the navigation, the question promo and the strict reference texts before it sets the
 /// remaining accepted-layout labels.
 /// </summary>
 private void ApplyAcceptedLocale() {
  ReferenceTowerPromise.Text = T("STABILNIJI RAČUNARI\nUSPJEŠNIJE FIRME", "STABILNIJI RAČUNARI\nUSPEŠNIJE FIRME", "MORE RELIABLE COMPUTERS\nMORE SUCCESSFUL BUSINESSES");
  RefreshReferenceNavigation();
  RefreshReferenceQuestionPromo();
  ApplyStrictReferenceLocale();
  // The help texts go on the automation properties, so assistive tools can read them. They do not
  // change the visible radio button labels.
  NewCompany.SetValue(AutomationProperties.HelpTextProperty, T("Unesite podatke nove firme", "Unesite podatke nove firme", "Enter new company details")); ExistingCompany.SetValue(AutomationProperties.HelpTextProperty, T("Koristite kod firme", "Koristite kod firme", "Use your company code"));
  // The second variant of the VAT note is empty, and the note is also collapsed when Locale is
  // SRB, so that locale never shows the VAT line.
  AcceptedPriceLabel.Text = T("Cijena izvještaja", "Cena izveštaja", "Report price"); AcceptedPriceVatNote.Text = T("PDV je uračunat u cijenu.", "", "VAT is included in the price."); AcceptedPriceVatNote.Visibility = Locale == "SRB" ? Visibility.Collapsed : Visibility.Visible;
  AcceptedCompletedTitle.Text = T("Provjera je završena.", "Provera je završena.", "Your check is complete."); AcceptedCompletedCopy.Text = T("Hvala na povjerenju. Evo rezultata skeniranja vašeg računara.", "Hvala na poverenju. Evo rezultata skeniranja vašeg računara.", "Thank you for your trust. Here are your computer check results.");
  CompanyPromoTitle.Text = T("Sigurniji sistemi.\nStabilnije poslovanje.", "Sigurniji sistemi.\nStabilnije poslovanje.", "Safer systems.\nMore stable business."); CompanyPromoCopy.Text = T("Brza provjera, jasne preporuke, bez komplikacija.", "Brza provera, jasne preporuke, bez komplikacija.", "A quick check. Clear recommendations. No complications.");
  CompanyBenefit1.Text = T("Besplatna provjera računara", "Besplatna provera računara", "Free computer check"); CompanyBenefitCopy1.Text = T("Bez skrivenih troškova.", "Bez skrivenih troškova.", "No hidden costs."); CompanyBenefit2.Text = T("Detaljan plan na vaš zahtjev", "Detaljan plan na vaš zahtev", "A detailed plan on request"); CompanyBenefitCopy2.Text = T("Jasne preporuke za sljedeće korake.", "Jasne preporuke za sledeće korake.", "Clear recommendations for your next steps.");
  CompanyRansomwareTitle.Text = T("Spriječite ransomware napade", "Sprečite ransomware napade", "Help prevent ransomware attacks"); CompanyRansomwareCopy.Text = T("Praktične preporuke za zaštitu računara i cijele firme.", "Praktične preporuke za zaštitu računara i cele firme.", "Practical steps to protect computers and the whole business.");
 }
 /// <summary>
 /// Clears the ring first, so repeated calls do not stack shapes. It draws 100 wedges around
 /// (150,150) between radii 104 and 122, each covering 0.2 to 0.79 of its 3.6° slot, which leaves a
 /// gap between wedges. Angles run clockwise from the top through sin and cos. Wedge i is blue when
 /// i is below percent, so 42.5 colours wedges 0 to 42. It then adds 120 thin tick lines between
 /// radii 128 and 131.
 /// </summary>
 private void DrawAcceptedSegments(double percent) { AcceptedRingSegments.Children.Clear(); for (int i = 0; i < 100; i++) { double a0 = (i + .2) * 2 * Math.PI / 100, a1 = (i + .79) * 2 * Math.PI / 100; var p = new Polygon { Fill = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(i < percent ? "#49A0FF" : "#D7E1E9"), (Color)ColorConverter.ConvertFromString(i < percent ? "#1663FA" : "#C2D0DD"), 0) }; foreach (var (r, a) in new[] { (104.0, a0), (122.0, a0), (122.0, a1), (104.0, a1) }) p.Points.Add(new Point(150 + r * Math.Sin(a), 150 - r * Math.Cos(a))); AcceptedRingSegments.Children.Add(p); } for (int i = 0; i < 120; i++) { double a = i * 2 * Math.PI / 120; AcceptedRingSegments.Children.Add(new Line { X1 = 150 + 128 * Math.Sin(a), Y1 = 150 - 128 * Math.Cos(a), X2 = 150 + 131 * Math.Sin(a), Y2 = 150 - 131 * Math.Cos(a), Stroke = ColorBrush("#D8E8F9"), StrokeThickness = .7 }); } }
 /// <summary>
 /// Finishes by refreshing the footer, so the support details follow the same language switch.
 /// </summary>
 private void ApplyBrandLocale() { SidebarPromise.Text = T("Vaš IT\nu sigurnim rukama.", "Vaš IT\nu sigurnim rukama.", "Your IT\nin safe hands."); HeaderPromise.Text = T("Manji rizici.\nVeće mogućnosti.", "Manji rizici.\nVeće mogućnosti.", "Less risk.\nMore opportunity."); CompanyIntro.Text = T("Podaci firme povezani sa ovim računarom.", "Podaci firme povezani sa ovim računarom.", "Company details linked to this computer."); NetworkIntro.Text = T("Uključite ovu opciju ako želite da pored računara provjerimo i vašu poslovnu mrežu.", "Uključite ovu opciju ako želite da pored računara proverimo i vašu poslovnu mrežu.", "Enable this option to check your business network alongside this computer."); FooterCaption.Text = T("Besplatno skeniranje · Ocjena vašeg računara", "Besplatno skeniranje · Ocena vašeg računara", "Free scanning · Your computer’s score"); UpdateFooter(); }
 /// <summary>
 /// Returns while the footer is not yet built. A SupportCountryCode of RS selects the first support
 /// and legal lines, and any other value, including null, selects the second pair.
 /// </summary>
 private void UpdateFooter() { if (FooterSupport == null) return; bool serbia = SupportCountryCode == "RS"; FooterSupport.Text = T("Podrška: ", "Podrška: ", "Support: ") + (serbia ? "000 000 0000  ·  info@support-rs.example" : "000 000 000  ·  info@support-me.example"); FooterLegal.Text = serbia ? "EXAMPLE IT PR  ·  PIB 000000000" : "EXAMPLE IT DOO  ·  PIB 00000000"; }
 /// <summary>
 /// Each path is drawn in a 24×24 box and then scaled by the Viewbox to the requested size, with
 /// rounded caps and joins.
 /// </summary>
 private static FrameworkElement Outline(string path, double size = 25, string color = "#17334F") => new Viewbox { Width = size, Height = size, Child = new System.Windows.Shapes.Path { Data = Geometry.Parse(path), Width = 24, Height = 24, Stroke = ColorBrush(color), StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round } };
 /// <summary>
 /// Only indexes 0, 1, 3 and 4 have their own path. Index 2 and any other value fall back to the
 /// default icon.
 /// </summary>
 private static FrameworkElement NavigationIcon(int i) { string p = i switch { 0 => "M5,2 L15,2 20,7 20,13 M15,2 L15,7 20,7 M5,2 L5,22 12,22 M8,10 L14,10 M8,14 L11,14 M18,15 L18,23 M14,19 L22,19", 1 => "M4,4 Q1,4 1,8 L1,15 Q1,19 6,19 L9,19 12,22 12,19 19,19 Q23,19 23,15 L23,8 Q23,4 19,4 Z M8,10 L8,11 M12,10 L12,11 M16,10 L16,11", 3 => "M10,2 L14,2 14,6 10,6 Z M2,17 L6,17 6,21 2,21 Z M10,17 L14,17 14,21 10,21 Z M18,17 L22,17 22,21 18,21 Z M12,6 L12,17 M4,17 L4,12 20,12 20,17", 4 => "M3,15 L7,15 7,22 3,22 Z M10,9 L14,9 14,22 10,22 Z M17,2 L21,2 21,22 17,22 Z", _ => "M3,3 L9,3 9,9 3,9 Z M15,15 L21,15 21,21 15,21 Z M6,9 L6,18 15,18" }; return Outline(p, 26); }
 /// <summary>
 /// The substring checks are case-sensitive and run in order. A code containing both BACKUP and
 /// RESTORE gets the backup icon, and a code that matches none gets the shield shape. The icon sits
 /// in a 52-pixel rounded tile.
 /// </summary>
 private static FrameworkElement QuestionIcon(string code) { string p = code.Contains("BACKUP") || code.Contains("COPY") ? "M3,5 C3,1 21,1 21,5 C21,9 3,9 3,5 M3,5 L3,19 C3,23 21,23 21,19 L21,5 M3,10 C3,14 21,14 21,10 M3,15 C3,19 21,19 21,15" : code.Contains("RESTORE") ? "M3,8 L3,2 M3,8 L9,8 M3,8 C8,-1 21,2 21,12 C21,23 4,23 3,14 M12,6 L12,12 16,15" : code.Contains("ACCESS") ? "M8,5 A4,4 0 1 1 16,5 A4,4 0 1 1 8,5 M4,22 L4,17 Q12,10 20,17 L20,22 Z" : "M12,2 L22,6 20,15 Q17,21 12,23 Q7,21 4,15 L2,6 Z"; return new Border { Width = 52, Height = 52, Background = ColorBrush("#E5F2FF"), CornerRadius = new CornerRadius(12), BorderBrush = ColorBrush("#BBD6FA"), BorderThickness = new Thickness(1), Child = Outline(p, 29), HorizontalAlignment = HorizontalAlignment.Left }; }
 /// <summary>
 /// Stops the running glow animation first, so a restart never stacks a second loop. Before layout,
 /// ActualHeight and ActualWidth are zero, so the set Height and Width are used instead. The
 /// sidebar art is 275 tall above a height of 810, and the header art is 320 wide below a width of
 /// 1100. The loop restarts only when the window is visible, not minimized, and client-area
 /// animation is enabled in Windows.
 /// </summary>
 internal void RefreshBrandMotion() { if (ArtGlow == null) return; ArtGlow.BeginAnimation(OpacityProperty, null); double h = ActualHeight > 0 ? ActualHeight : Height, w = ActualWidth > 0 ? ActualWidth : Width; SidebarArt.Height = h > 810 ? 275 : 160; ApplyCompanySidebarLayout(); HeaderArtwork.Width = w < 1100 ? 320 : 480; HeaderPromise.Visibility = Visibility.Collapsed; if (IsVisible && WindowState != WindowState.Minimized && SystemParameters.ClientAreaAnimation) ArtGlow.BeginAnimation(OpacityProperty, Loop(.25, .85, 2.5, true)); }
 /// <summary>
 /// Each listed input has ScannerVisual.GlyphProperty cleared back to its default value.
 /// </summary>
 private void AssignInputGlyphs() { foreach (var (box, glyph) in new[] { (CompanyName, "M2,22 L2,3 15,3 15,22 M15,9 L22,9 22,22 M6,7 L10,7 M6,12 L10,12 M6,17 L10,17 M18,13 L19,13 M18,17 L19,17 M0,22 L24,22"), (TaxId, "M5,2 L15,2 20,7 20,22 5,22 Z M15,2 L15,7 20,7 M8,11 L16,11 M8,15 L16,15"), (City, "M12,1 C0,1 0,12 12,23 C24,12 24,1 12,1 M9,8 A3,3 0 1 1 15,8 A3,3 0 1 1 9,8"), (PostalCode, "M2,5 L22,5 22,20 2,20 Z M2,5 L12,13 22,5"), (ContactName, "M8,5 A4,4 0 1 1 16,5 A4,4 0 1 1 8,5 M4,22 L4,17 Q12,10 20,17 L20,22 Z"), (Email, "M2,5 L22,5 22,20 2,20 Z M2,5 L12,13 22,5"), (Phone, "M4,2 L8,2 10,7 7,10 Q10,16 16,18 L19,15 23,17 23,21 Q19,25 11,19 Q0,11 4,2"), (Address, "M12,1 C0,1 0,12 12,23 C24,12 24,1 12,1 M9,8 A3,3 0 1 1 15,8 A3,3 0 1 1 9,8"), (EmployeeCount, "M8,5 A4,4 0 1 1 16,5 A4,4 0 1 1 8,5 M4,22 L4,17 Q12,10 20,17 L20,22 Z"), (EstimatedDeviceCount, "M2,3 L22,3 22,17 2,17 Z M8,22 L16,22 M12,17 L12,22"), (CompanyCode, "M3,3 L21,3 21,21 3,21 Z M7,7 L10,7 10,10 7,10 Z M14,7 L17,7 17,10 14,10 Z M7,14 L10,14 10,17 7,17 Z M14,14 L17,14 17,17 14,17 Z") }) box.ClearValue(ScannerVisual.GlyphProperty); }
 /// <summary>
 /// Read-only view of scanWorkActive for code outside the window.
 /// </summary>
 internal bool IsScanMotionActive => scanWorkActive;
}
