/*
 * Loc translates the German interface texts into English at runtime and keeps translating them
 * when they change. T looks a string up in the Exact table first, then tries the ordered Patterns
 * rules, and returns the German text unchanged when neither matches or English mode is off. Track
 * walks a logical tree and creates one Entry per element and text property. Each Entry stores the
 * last German text seen and hooks a change handler, so German text assigned later is translated
 * right away. SetEnglish flips the language, saves it to a JSON settings file and rewrites every
 * live entry from its stored German text. All of this shares the static Entries list, the English
 * flag and the _setting guard; LoadSetting should run before Track so that Watch translates on
 * first sight.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace AssWin;

/// <summary>
/// Deutsch/Englisch-Umschalter.
/// <para>
/// Deutsch ist die Quelle: alle sichtbaren Texte stehen im XAML und im
/// Code auf Deutsch. Zur Laufzeit setzt die Lokalisierung sie bei Bedarf
/// auf Englisch. Übersetzt wird über einen Durchlauf über den Logischen
/// Baum, der auf Textänderungen reagiert.
/// </para>
/// <para>
/// Tabelle zuerst (Text → English), dann Regeln mit Platzhaltern. Greift nur
/// im englischen Modus.
/// </para>
/// </summary>
internal static class Loc
{
    /// <summary>
    /// Keys are the full German strings as displayed, compared ordinally and case-sensitively, so
    /// fragment keys such as "Ebene " or " von " match only when T receives exactly that piece,
    /// spaces included. The initializer assigns through the indexer, so a key listed twice does not
    /// throw and its later value wins. Lookups here run before the Patterns rules, so an exact
    /// entry always takes precedence: "Klebefolien-Modus aus – bitte neu berechnen" gets its table
    /// text, not the generic "$1 – please recompute" rule.
    /// </summary>
    private static readonly Dictionary<string, string> Exact = new()
    {
        ["Bereit"] = "Ready",
        ["Vorlage & Ansicht"] = "Template & view",
        ["Schichten-Reihenfolge"] = "Layer order",
        ["Projekt- & Zuschnitt-Daten"] = "Project & cut data",
        ["Übergabe & Export"] = "Handover & export",
        ["Ebene bearbeiten"] = "Edit layer",
        ["Vorschau:"] = "Preview:",
        ["Anzahl Folien:"] = "Number of foils:",
        ["Motivgröße:"] = "Motif size:",
        ["Gesamtgröße (inkl. Rahmen):"] = "Total size (incl. margin):",
        ["Material-Profil:"] = "Material profile:",
        ["Maske:"] = "Mask:",
        ["+ Motiv"] = "+ Motif",
        ["− Hintergrund"] = "− Background",
        ["Größe:"] = "Size:",
        ["Zurücksetzen"] = "Reset",
        ["Malen: Bereich zählt zum Motiv (bekommt Folie)."] = "Paint: area counts as motif (gets foil).",
        ["Malen: Bereich wird Hintergrund (keine Folie)."] = "Paint: area becomes background (no foil).",
        ["Pinselgröße"] = "Brush size",
        ["Löscht alle von Hand gemalten Maskenstriche."] = "Deletes all hand-painted mask strokes.",
        ["Pipette"] = "Eyedropper",
        ["Bild bearbeiten"] = "Edit image",
        ["▶ Sprüh-Simulation"] = "▶ Spray simulation",
        ["Schritt"] = "Step",
        ["1 Master-Folie"] = "1 master foil",
        ["Name der Ebene"] = "Layer name",
        ["Farbe (Hex)"] = "Color (hex)",
        ["Format"] = "Format",
        ["Kein Format"] = "No format",
        ["Eigenes Format"] = "Custom format",
        ["Hoch"] = "Portrait",
        ["Quer"] = "Landscape",
        ["Breite × Höhe (mm):"] = "Width × height (mm):",
        ["Keilrahmen"] = "Stretcher frame",
        ["Keilrahmen US"] = "Stretcher frame US",
        ["Größe des Malgrunds. Die Vorschau zeigt sie als gepunkteten Rahmen, dazu die Passermarken."] =
            "Size of the painting surface. The preview shows it as a dotted frame, plus the registration marks.",
        ["Blendet das gewählte Malgrund-Format (gepunkteter Rahmen) und die Passermarken an ihrer echten Position ein."] =
            "Shows the chosen substrate format (dotted frame) and the registration marks at their real position.",
        ["Das Motiv ist größer als das gewählte Format."] = "The motif is larger than the chosen format.",
        ["Passermarken liegen außerhalb des gewählten Formats."] = "Registration marks lie outside the chosen format.",
        ["Vorher/Nachher"] = "Before/after",
        ["Lineale"] = "Rulers",
        ["inkl. Rahmen"] = "incl. margin",
        ["Dünne Stege"] = "Thin bridges",
        ["Aufbau (1..N)"] = "Build-up (1..N)",
        ["Deckung:"] = "Opacity:",
        ["Scrollen = Zoom"] = "Scroll = zoom",
        ["Schieber: links das Originalbild, rechts das Ergebnis."] =
            "Slider: original image on the left, result on the right.",
        ["Blendet Lineale für Breite und Höhe ein. Sie folgen Zoom und Verschiebung und passen sich der eingestellten Motivbreite an."] =
            "Shows rulers for width and height. They follow zoom and pan and adapt to the set motif width.",
        ["Lineal beginnt am äußeren Rand des Rahmens und zeigt die Gesamtgröße. Der Rahmen wird gestrichelt eingezeichnet."] =
            "Ruler starts at the outer edge of the margin and shows the total size. The margin is drawn dashed.",
        ["Markiert Folienstege, die schmaler als der eingestellte Wert sind (rot). Sie können beim Sprühen reißen."] =
            "Marks foil bridges narrower than the set value (red). They can tear while spraying.",
        ["Zeigt alle Ebenen von 1 bis zur aktiven übereinander, wie beim Sprühen."] =
            "Shows all layers from 1 to the active one stacked, as when spraying.",
        ["Deckkraft des Originalbilds unter den Konturen."] = "Opacity of the original image under the contours.",
        ["An: Mausrad zoomt. Aus: Mausrad verschiebt (Umschalt = seitlich), Strg + Mausrad zoomt."] =
            "On: mouse wheel zooms. Off: mouse wheel pans (Shift = sideways), Ctrl + wheel zooms.",
        ["Schnittweg gesamt:"] = "Total cut path:",
        ["Geschätzte Schneidezeit:"] = "Estimated cutting time:",
        ["Hintergrund entfernen"] = "Remove background",
        ["Der Hintergrund (einfarbige Fläche am Bildrand oder Transparenz) wird durch die Malgrundfarbe ersetzt und bekommt keine eigene Folie."] =
            "The background (a solid area at the image edge, or transparency) is replaced by the substrate color and gets no foil of its own.",
        ["Bildfarben, die so nah an der Malgrundfarbe liegen, bekommen keine eigene Folie (Farbabstand ΔE). 0 = nur die eine Ebene, die dem Malgrund am nächsten ist. Standard 10."] =
            "Image colors close to the substrate color get no foil of their own (color distance ΔE). 0 = only the one layer closest to the substrate. Default 10.",
        ["Rückgängig"] = "Undo",
        ["Wiederholen"] = "Redo",
        ["Bild öffnen …"] = "Open image …",
        ["Projekt öffnen (.abstencil) …"] = "Open project (.abstencil) …",
        ["Projekt speichern …"] = "Save project …",
        ["Motiv & Malgrund"] = "Motif & substrate",
        ["Farbebenen & Details"] = "Color layers & details",
        ["Stege"] = "Bridges",
        ["Klebefolie & Weeding"] = "Adhesive film & weeding",
        ["Sprüh-Simulation"] = "Spray simulation",
        ["Bildbearbeitung"] = "Image editing",
        ["Passmarken & Zusätze"] = "Registration marks & extras",
        ["Materialprofil"] = "Material profile",
        ["Motivbreite (mm)"] = "Motif width (mm)",
        ["Rahmen (mm)"] = "Margin (mm)",
        ["Malgrund"] = "Substrate",
        ["Weiß"] = "White",
        ["Schwarz"] = "Black",
        ["Holz"] = "Wood",
        ["Metall"] = "Metal",
        ["Leinwand"] = "Canvas",
        ["Nussbaum"] = "Walnut",
        ["Natürlich"] = "Natural",
        ["Bleach-Modus (dunkles Textil)"] = "Bleach mode (dark textile)",
        ["Acrylglas 2.0 mm (Laser Schablone)"] = "Acrylic 2.0 mm (laser stencil)",
        ["Mylar-Folie 0.125 mm (Laser)"] = "Mylar film 0.125 mm (laser)",
        ["Mylar-Folie 0.190 mm (Laser)"] = "Mylar film 0.190 mm (laser)",
        ["Schablonenkarton 250g (Laser)"] = "Stencil board 250 g (laser)",
        ["Klebefolie / Maskierfilm (Plotter)"] = "Adhesive film / masking film (plotter)",
        ["Eigener"] = "Custom",
        // Demo: Ausgabe nur in der Vollversion. Berechnung, Vorschau,
        // Projektdateien bleiben frei.
        ["Demo-Version – Export nur in der Vollversion"] = "Demo version – export only in the full version",
        ["Exportieren – nur Vollversion"] = "Export – full version only",
        ["Demo-Version"] = "Demo version",
        ["Das ist die Demo-Version: Export und Ausgabe sind nur in der Vollversion möglich.\n\nAlles andere – Berechnen, Vorschau, Bearbeiten, Analyse, Speichern und Öffnen von Projekten – funktioniert wie in der Vollversion."] =
            "This is the demo version: export and output are only available in the full version.\n\nEverything else - calculating, preview, editing, analysis, saving and opening projects - works as in the full version.",
        ["Gewebe"] = "Weave",
        ["Fein"] = "Fine",
        ["Mittel"] = "Medium",
        ["Grob"] = "Coarse",
        ["Dichte des Leinwandgewebes in der Vorschau. Nur Optik, ändert nichts an der Berechnung."] =
            "Density of the canvas weave in the preview. Visual only, does not affect the calculation.",
        ["Eigene Einstellung"] = "Custom setting",
        ["Farbpalette (Farbnamen)"] = "Color palette (color names)",
        ["Paletten verwalten …"] = "Manage palettes …",
        ["Berechnen"] = "Compute",
        ["Exportieren (SVG + DXF + Job-Sheet) …"] = "Export (SVG + DXF + job sheet) …",
        ["Steg-Stil"] = "Bridge style",
        ["Gerade"] = "Straight",
        ["Gebogen"] = "Curved",
        ["Verjüngt"] = "Tapered",
        ["Teilung A/B (Split-Modus)"] = "A/B split (split mode)",
        ["Klebefolien-Modus (eine Master-Folie)"] = "Adhesive mode (one master foil)",
        ["Weeding-Linien"] = "Weeding lines",
        ["Raster der Weeding-Linien (mm, 10 bis 200)"] = "Weeding line grid (mm, 10 to 200)",
        ["Abstand an Konturen (mm, 0,5 bis 10)"] = "Gap at contours (mm, 0.5 to 10)",
        ["Welche Farben in die Master-Folie eingehen, stellst du pro Ebene rechts ein."] =
            "You choose per layer on the right which colors go into the master foil.",
        ["Eine Folie für alle Farben (Plotter). Stege und Teilung A/B entfallen. Danach neu berechnen."] =
            "One foil for all colors (plotter). Bridges and A/B split are dropped. Recompute afterwards.",
        ["Werkzeug (wirkt im Bild, rechte Maustaste = Verschieben)"] =
            "Tool (acts on the image, right mouse button = pan)",
        ["Aus (Zoom und Verschieben)"] = "Off (zoom and pan)",
        ["Fläche glätten"] = "Smooth area",
        ["Farbe ersetzen"] = "Replace color",
        ["Pinsel"] = "Brush",
        ["Pipette (Farbe aus dem Bild)"] = "Eyedropper (color from the image)",
        ["Glätten mit gewählter Farbe (sonst Mittelwert)"] = "Smooth with selected color (otherwise mean)",
        ["Pinsel nur auf ähnliche Farbe (Toleranz oben)"] = "Brush only on similar color (tolerance above)",
        ["Pistole"] = "Spray gun",
        ["Simulation berechnen und zeigen"] = "Compute and show simulation",
        ["▶ Abspielen"] = "▶ Play",
        ["■ Stopp"] = "■ Stop",
        ["🎲 Neu würfeln"] = "🎲 Re-roll",
        ["Passmarken setzen"] = "Add registration marks",
        ["Passmarken-Art"] = "Registration mark type",
        ["Kreuz"] = "Cross",
        ["Loch"] = "Hole",
        ["Größe (mm)"] = "Size (mm)",
        ["Lochdurchmesser (mm)"] = "Hole diameter (mm)",
        ["Überschnitt (mm)"] = "Overcut (mm)",
        ["Beschriftung gravieren"] = "Engrave label",
        ["Ebenen"] = "Layers",
        ["Name der Ebene"] = "Layer name",
        ["Farbe (Hex)"] = "Color (hex)",
        ["Rezept / Farbmischung (Jobsheet)"] = "Recipe / color mix (job sheet)",
        ["▲ Nach oben"] = "▲ Move up",
        ["▼ Nach unten"] = "▼ Move down",
        ["Hell → Dunkel sortieren"] = "Sort light → dark",
        ["In Master-Folie verwenden"] = "Use in master foil",
        ["Steg setzen (2 Punkte klicken)"] = "Place bridge (click 2 points)",
        ["Letzten Steg entfernen"] = "Remove last bridge",
        ["Originalbild zeigen"] = "Show original image",
        ["Teil B anzeigen"] = "Show part B",
        ["Ebene wählen, dann Start- und Endpunkt im Bild klicken. Die Punkte rasten auf der Kontur ein. Verschieben mit der rechten Maustaste."] =
            "Select a layer, then click start and end point in the image. The points snap to the contour. Pan with the right mouse button.",
        ["Mausrad = Zoom, Ziehen = Verschieben, Doppelklick = Ansicht zurücksetzen"] =
            "Mouse wheel = zoom, drag = pan, double-click = reset view",
        ["Strg+Z"] = "Ctrl+Z",
        ["Strg+Y"] = "Ctrl+Y",
        ["Bitte zuerst ein Bild oder Projekt öffnen."] = "Please open an image or project first.",
        ["Hinweis"] = "Note",
        ["Fehler"] = "Error",
        ["Berechne … (das dauert einige Sekunden)"] = "Computing … (this takes a few seconds)",
        ["Berechnung fehlgeschlagen"] = "Computation failed",
        ["Exportiere …"] = "Exporting …",
        ["Export fehlgeschlagen"] = "Export failed",
        ["Ausgabeordner für SVG und DXF wählen"] = "Choose output folder for SVG and DXF",
        ["Bild konnte nicht geladen werden"] = "Image could not be loaded",
        ["Projekt konnte nicht geladen werden"] = "Project could not be loaded",
        ["Projekt konnte nicht gespeichert werden"] = "Project could not be saved",
        ["Diese Ebene hat keine manuellen Stege"] = "This layer has no manual bridges",
        ["Letzter Steg entfernt"] = "Last bridge removed",
        ["Ebene bleibt aus der Master-Folie draußen"] = "Layer stays out of the master foil",
        ["Ebene geht in die Master-Folie ein"] = "Layer goes into the master foil",
        ["Ebenen von hell nach dunkel sortiert"] = "Layers sorted light to dark",
        ["Ebenenfarbe geändert"] = "Layer color changed",
        ["Ebenenname geändert"] = "Layer name changed",
        ["Reihenfolge geändert"] = "Order changed",
        ["Rezept gespeichert (kommt ins Jobsheet)"] = "Recipe saved (goes into the job sheet)",
        ["Farbe nicht lesbar (Beispiel: #FF8800)"] = "Color not readable (example: #FF8800)",
        ["Nichts geändert"] = "Nothing changed",
        ["Rückgängig gemacht"] = "Undone",
        ["Klebefolien-Modus an – bitte neu berechnen (eine Master-Folie, keine Stege)"] =
            "Adhesive mode on – please recompute (one master foil, no bridges)",
        ["Klebefolien-Modus aus – bitte neu berechnen"] = "Adhesive mode off – please recompute",
        ["Startpunkt gesetzt – jetzt den Endpunkt klicken"] = "Start point set – now click the end point",
        ["Steg gesetzt (Strg+Z nimmt ihn zurück)"] = "Bridge placed (Ctrl+Z undoes it)",
        ["Steg setzen aus"] = "Bridge placing off",
        ["Steg zu kurz – nichts gesetzt"] = "Bridge too short – nothing placed",
        ["Steg setzen: Startpunkt im Bild klicken (rechte Maustaste verschiebt)"] =
            "Place bridge: click the start point in the image (right mouse button pans)",
        ["Farbe ersetzen: auf die Farbe klicken, die ersetzt werden soll"] =
            "Replace color: click the color to be replaced",
        ["Fläche glätten: ins Bild klicken (rechte Maustaste verschiebt)"] =
            "Smooth area: click in the image (right mouse button pans)",
        ["Pinsel: im Bild malen (rechte Maustaste verschiebt)"] = "Brush: paint in the image (right mouse button pans)",
        ["Pipette: auf eine Farbe im Bild klicken"] = "Eyedropper: click a color in the image",
        ["Pinselstrich gemalt"] = "Brush stroke painted",
        ["Simulation wird berechnet …"] = "Computing simulation …",
        ["Simulation fertig (Schieber = Zwischenschritte, Abspielen zeigt sie nacheinander)"] =
            "Simulation done (slider = intermediate steps, Play shows them in sequence)",
        ["Zufall neu gewürfelt – gilt für die nächste Simulation"] =
            "Random seed re-rolled – applies to the next simulation",
        ["Schritt: –"] = "Step: –",
        ["Schritt: nackter Malgrund"] = "Step: bare substrate",
        ["Paletten gespeichert"] = "Palettes saved",
        ["Paletten verwalten"] = "Manage palettes",
        ["Eingabe"] = "Input",
        ["Löschen"] = "Delete",
        ["Name der neuen Palette:"] = "Name of the new palette:",
        ["Neue Palette"] = "New palette",
        ["Neuer Name:"] = "New name:",
        ["Neue Farbe"] = "New color",
        ["Paletten"] = "Palettes",
        ["Neu"] = "New",
        ["Umbenennen"] = "Rename",
        ["Standard laden"] = "Load defaults",
        ["Farben (Name und Hex bearbeiten)"] = "Colors (edit name and hex)",
        ["Farbe hinzufügen"] = "Add color",
        ["Farbe entfernen"] = "Remove color",
        ["Farben der Ebenen übernehmen"] = "Take colors from layers",
        ["Speichern"] = "Save",
        ["Abbrechen"] = "Cancel",
        ["Es muss mindestens eine Palette bleiben."] = "At least one palette must remain.",
        ["Es gibt noch keine berechneten Ebenen."] = "There are no computed layers yet.",
        ["Alle Paletten durch die Standardpaletten ersetzen? Eigene Änderungen gehen verloren."] =
            "Replace all palettes with the default palettes? Your own changes will be lost.",
        ["Sprache / Language"] = "Sprache / Language",
        ["Stabile Stege"] = "Stable bridges",
        ["Material & Profile"] = "Material & profiles",
        ["Farbseparation & Details"] = "Color separation & details",
        ["Geometrie & Passmarken"] = "Geometry & registration marks",
        ["Fertigungs-Modus"] = "Production mode",
        ["Extras"] = "Extras",
        ["Rezept (Jobsheet)"] = "Recipe (job sheet)",
        ["Reihenfolge: hell → dunkel"] = "Order: light → dark",
        ["Steg zurück"] = "Undo bridge",
        ["Reset"] = "Reset",
        ["Stege"] = "Bridges",
        ["Steg: AKTIV"] = "Bridge: ACTIVE",
        ["Vorschau: AN"] = "Preview: ON",
        ["Vorschau: AUS"] = "Preview: OFF",
        ["Farben: AN"] = "Colors: ON",
        ["Farben: AUS"] = "Colors: OFF",
        ["Zurücksetzen"] = "Reset",
        ["Alle Einstellungen, manuellen Stege, Ebenennamen und Maskenstriche gehen auf die Grundwerte zurück. Das Bild bleibt geladen."] =
            "All settings, manual bridges, layer names and mask strokes go back to defaults. The image stays loaded.",
        ["Einstellungen zurückgesetzt"] = "Settings reset",
        ["Manuelle Stege setzen: erst Startpunkt, dann Endpunkt auf einer Kontur anklicken. Die Punkte rasten auf der Kontur ein. Verschieben mit der rechten Maustaste."] =
            "Place manual bridges: click a start point, then an end point on a contour. The points snap to the contour. Pan with the right mouse button.",
        ["Blendet die berechneten Schnittkonturen der aktiven Ebene ein oder aus."] =
            "Shows or hides the calculated cut contours of the active layer.",
        ["Blendet das Originalbild unter den Konturen ein oder aus."] =
            "Shows or hides the original image beneath the contours.",
        ["Entfernt den zuletzt gesetzten manuellen Steg der aktiven Ebene."] =
            "Removes the last manual bridge of the active layer.",
        ["Name der Ebene (leer = Name der nächsten Palettenfarbe)"] =
            "Layer name (empty = name of the nearest palette colour)",
        ["Farbe als Hex-Wert, z. B. #FF8800"] = "Colour as hex value, e.g. #FF8800",
        ["Sortiert die Ebenen nach Helligkeit, helle Töne zuerst."] =
            "Sorts the layers by brightness, light tones first.",
        ["Materialprofile bearbeiten …"] = "Edit material profiles …",
        ["Materialprofile & Schnittgeschwindigkeiten"] = "Material profiles & cutting speeds",
        ["Profile"] = "Profiles",
        ["Neues Profil"] = "New profile",
        ["Profilname:"] = "Profile name:",
        ["Schnittgeschwindigkeit:"] = "Cutting speed:",
        ["Stegbreite (Reglerwert):"] = "Bridge width (slider value):",
        ["Randzugabe (Rahmen):"] = "Frame margin:",
        ["Überlappung (Bleed):"] = "Overlap (bleed):",
        ["Detail-Bereinigung:"] = "Detail cleanup:",
        ["Materialprofile gespeichert"] = "Material profiles saved",
        ["Materialprofile"] = "Material profiles",
        ["Fertig"] = "Done",
        ["Standard laden"] = "Load defaults",
        ["Alle Profile auf die Standardprofile zurücksetzen? Eigene Profile gehen verloren."] =
            "Reset all profiles to the defaults? Custom profiles will be lost.",
        ["Illustrations-Modus"] = "Illustration mode",
        ["Schichtanzahl empfehlen"] = "Recommend layer count",
        ["Analysiere …"] = "Analyzing …",
        ["Zuerst ein Bild öffnen"] = "Open an image first",
        ["Folien je Teil"] = "Foils per part",
        ["Aus"] = "Off",
        ["Alle"] = "All",
        ["Zeigt nur eine Teilfolie der aktiven Ebene (Folien je Teil)."] =
            "Shows only one sub-foil of the active layer (foils per part).",
        ["Vektorisierung"] = "Vectorization",
        ["Glatte Kurven (Bézier)"] = "Smooth curves (Bézier)",
        ["Präzise (Polygone)"] = "Precise (polygons)",
        ["Max. Steglänge (mm, 0 = unbegrenzt)"] = "Max. bridge length (mm, 0 = unlimited)",
        ["Voreinstellungen"] = "Presets",
        ["Speichern …"] = "Save …",
        ["Laden"] = "Load",
        ["Voreinstellung speichern"] = "Save preset",
        ["Name der Voreinstellung:"] = "Preset name:",
        ["Eine Voreinstellung mit diesem Namen gibt es schon. Überschreiben?"] =
            "A preset with this name already exists. Overwrite?",
        ["Voreinstellung"] = "Preset",
        ["Diese Voreinstellung löschen?"] = "Delete this preset?",
        ["Voreinstellung gespeichert: "] = "Preset saved: ",
        ["Voreinstellung geladen: "] = "Preset loaded: ",
        ["Voreinstellung gelöscht: "] = "Preset deleted: ",
        ["Hilfe ▾"] = "Help ▾",
        ["Bedienungsanleitung (PDF) …"] = "User manual (PDF) …",
        ["Bedienungsanleitung"] = "User manual",
        ["Alle Beschreibungen einblenden"] = "Show all descriptions",
        ["Alle Beschreibungen ausblenden"] = "Hide all descriptions",
        ["Die Bedienungsanleitung (PDF) liegt dieser Version noch nicht bei. Kurzbeschreibungen findest du über den „i“-Knopf in jedem Bereich."] =
            "The user manual (PDF) is not included in this version yet. You can find short descriptions behind the “i” button in each section.",
        ["Es gibt ungespeicherte Änderungen. Projekt jetzt speichern?"] = "There are unsaved changes. Save the project now?",
        ["Ungespeicherte Änderungen"] = "Unsaved changes",
        ["Prüfe vor dem Export …"] = "Checking before export …",
        ["Export-Prüfung"] = "Export check",
        ["Vor dem Export ist Folgendes aufgefallen:"] = "The following was noticed before export:",
        ["Trotzdem exportieren?"] = "Export anyway?",
        ["Ebene "] = "Layer ",
        [": nichts zu schneiden (keine Öffnungen)."] = ": nothing to cut (no openings).",
        [": keine Folie vorhanden."] = ": no foil present.",
        [" frei liegende Inseln (fallen heraus, Stege setzen)."] = " free-floating islands (they fall out, add bridges).",
        [" winzige Öffnungen (unter ca. 1 mm²)."] = " tiny openings (under approx. 1 mm²).",
        ["Foto laden & kalibrieren …"] = "Load photo & calibrate …",
        ["Sprühprofil aus Foto"] = "Spray profile from photo",
        ["Mein Profil (Foto-kalibriert)"] = "My profile (photo-calibrated)",
        ["Mein Profil"] = "My profile",
        ["Foto deines gesprühten Ergebnisses (nur das Motiv, frontal, gleichmäßig beleuchtet)"] =
            "Photo of your sprayed result (motif only, frontal, evenly lit)",
        ["Foto konnte nicht gelesen werden oder es sind keine Ebenen vorhanden."] =
            "Photo could not be read or there are no layers.",
        ["Kalibriere …"] = "Calibrating …",
        ["Profil gespeichert: "] = "Profile saved: ",
        ["Weichheit"] = "Softness",
        ["Körnung"] = "Grain",
        ["Spritzer"] = "Spatter",
        ["Richtwert aus einem Foto."] = "Guide value from a photo.",
        ["▶ Schnittsimulation"] = "▶ Cut simulation",
        ["■ Stopp"] = "■ Stop",
        ["Schnittsimulation: erst berechnen und eine Ebene wählen"] =
            "Cut simulation: compute first and select a layer",
        ["Keine Schnittpfade in dieser Ebene"] = "No cut paths in this layer",
        ["Spielt den Schnitt der aktiven Ebene als Animation ab."] =
            "Plays the cut of the active layer as an animation.",
        ["Farbfamilie (alle Töne einer Farbe)"] = "Colour family (all tones of a colour)",
        ["Farbton (hell bis dunkel)"] = "Hue (light to dark)",
        ["Ähnlich (nahe an der Farbe)"] = "Similar (close to the colour)",
        ["Nur zusammenhängend"] = "Connected only",
        ["Toleranz: "] = "Tolerance: ",
        ["Mit gewählter Farbe füllen (sonst ein Ton)"] = "Fill with selected colour (otherwise one tone)",
        ["Ins Bild klicken"] = "Click into the image",
        ["Bildpunkte"] = "pixels",
        ["Anwenden"] = "Apply",
        ["Verwerfen"] = "Discard",
        ["Farbfamilie: ins Bild klicken, die Auswahl wird markiert, dann Anwenden"] =
            "Colour family: click into the image, the selection is highlighted, then Apply",
        ["Nichts geändert"] = "Nothing changed",
        // Werkstatt & Auswertung
        ["Werkstatt & Auswertung"] = "Workshop & analysis",
        ["Werkstatt analysieren"] = "Analyse workshop",
        ["Schwachstellen"] = "Weak spots",
        ["Mindest-Stegbreite (mm)"] = "Minimum bridge width (mm)",
        ["Schwachstellen im Bild zeigen"] = "Show weak spots in image",
        ["Verschmelzen"] = "Merge",
        ["Verbreitern"] = "Widen",
        ["Kosten & Zeit"] = "Costs & time",
        ["Folie (€ je m²)"] = "Foil (€ per m²)",
        ["Stundensatz Schneiden (€ je Stunde)"] = "Cutting hourly rate (€ per hour)",
        ["Farbe (€ je ml)"] = "Paint (€ per ml)",
        ["Große Motive: Kacheln"] = "Large motifs: tiles",
        ["Plotterbett Breite (mm)"] = "Plotter bed width (mm)",
        ["Plotterbett Höhe (mm)"] = "Plotter bed height (mm)",
        ["Überlappung der Kacheln (mm)"] = "Tile overlap (mm)",
        ["Kachelraster im Bild zeigen"] = "Show tile grid in image",
        ["Kacheln exportieren …"] = "Export tiles …",
        ["Berichte & Serien"] = "Reports & series",
        ["Projekt-Bericht (PDF) …"] = "Project report (PDF) …",
        ["PNG-Serie …"] = "PNG series …",
        ["Stapel-Export …"] = "Batch export …",
        ["Werkstatt wird analysiert …"] = "Analysing workshop …",
        ["Werkstatt-Analyse fertig"] = "Workshop analysis done",
        ["Schwachstellen werden behoben …"] = "Fixing weak spots …",
        ["Keine Schwachstellen gefunden."] = "No weak spots found.",
        ["Stege verbreitert ("] = "Bridges widened (",
        ["Dünne Stege entfernt ("] = "Thin bridges removed (",
        [" Bildpunkte angepasst). „Berechnen“ stellt den Ausgangszustand wieder her."] =
            " pixels adjusted). “Compute” restores the original state.",
        ["Folie "] = "Foil ", ["Schneiden "] = "Cutting ", ["Farbe "] = "Paint ", ["Summe ≈ "] = "Total ≈ ",
        [" je Motiv"] = " per motif",
        ["Das Motiv passt auf eine Folie – keine Aufteilung nötig."] =
            "The motif fits on one foil – no tiling needed.",
        ["Kacheln"] = "tiles", ["Kacheln exportiert"] = "tiles exported", ["Dateien"] = "files",
        ["nach "] = "to ",
        ["Ausgabeordner für die Kacheln wählen"] = "Choose output folder for the tiles",
        ["Exportiere Kacheln …"] = "Exporting tiles …",
        ["Ausgabeordner für die PNG-Serie wählen"] = "Choose output folder for the PNG series",
        ["Schreibe PNG-Serie …"] = "Writing PNG series …",
        ["PNG-Dateien geschrieben nach "] = "PNG files written to ",
        ["Bilder für den Stapel-Export wählen"] = "Choose images for batch export",
        ["Ausgabeordner für den Stapel-Export wählen"] = "Choose output folder for batch export",
        ["Stapel-Export startet …"] = "Batch export starting …",
        ["Bild "] = "Image ", [" von "] = " of ",
        ["Fertig: "] = "Done: ", [" exportiert"] = " exported", [" Fehler"] = " errors",
        ["Erstelle Bericht …"] = "Creating report …",
        ["Projekt-Bericht gespeichert: "] = "Project report saved: ",
        ["Projekt-Bericht · "] = "Project report · ",
        [" · Überspray hoch: abkleben"] = " · overspray high: mask off",
        [" · Überspray mittel"] = " · overspray medium",
        [" · Überspray niedrig"] = " · overspray low",
        [" bruchgefährdete Stelle(n)"] = " fragile spot(s)",
        ["Farbe gesamt ≈ "] = "Paint total ≈ ",
        [" ml inkl. 20 % Reserve (Richtwert)."] = " ml incl. 20 % reserve (guide value).",
        ["Sprühreihenfolge: "] = "Spray order: ",
        [" mm² mit heller Farbe über dunkler"] = " mm² with light paint over dark",
        ["hell → dunkel: "] = "light → dark: ",
        ["Sprühreihenfolge: unkritisch."] = "Spray order: uncritical.",
        ["Kachel-Export fehlgeschlagen"] = "Tile export failed",
        ["Links: Vorlage · Rechts: Sprüh-Simulation"] = "Left: template · Right: spray simulation",
        ["Vorlage"] = "Template",
        ["ECKDATEN"] = "KEY DATA",
        ["Motiv "] = "Motif ", ["Gesamt inkl. Rahmen "] = "Total incl. frame ",
        ["Modus: "] = "Mode: ", ["Bleach (eine Schablone)"] = "Bleach (one stencil)",
        ["Klebefolie (Master-Folie)"] = "Adhesive foil (master foil)",
        ["Folien-Schablonen mit Split A/B"] = "Foil stencils with split A/B",
        ["Folien-Schablonen"] = "Foil stencils",
        ["Folien: "] = "Foils: ", ["Material: "] = "Material: ",
        ["Schnittweg "] = "Cut path ", ["Schnittzeit ca. "] = "Cut time approx. ",
        ["Sprühpistole / Düse: "] = "Spray gun / nozzle: ",
        ["FOLIEN IN SPRÜHREIHENFOLGE"] = "FOILS IN SPRAY ORDER",
        ["Mischung (CMYK-Näherung): "] = "Mix (CMYK approximation): ",
        ["KOSTEN"] = "COSTS", ["PRÜFUNG"] = "CHECK",
        ["Keine Auffälligkeiten."] = "Nothing unusual.",
        ["Projekt-Bericht"] = "Project report",
        [" mm passt nicht auf das Plotterbett ("] = " mm does not fit the plotter bed (",
        [" mm). Kachel-Export unter „Werkstatt & Auswertung“ nutzen."] =
            " mm). Use tile export under “Workshop & analysis”.",
    };

    // Reihenfolge wichtig: spezifische Meldungen zuerst.
    private static readonly (Regex rx, string rep)[] Patterns =
    {
        P(@"^Malgrund-Toleranz \(ΔE\): (.*)$", "Substrate tolerance (ΔE): $1"),
        P(@"^Ebene (\d+): (.*)$", "Layer $1: $2"),
        P(@"^(\d+) Folien \(A/B\)$", "$1 foils (A/B)"),
        P(@"^(\d+) Folien$", "$1 foils"),
        P(@"^Farbebenen: (.*)$", "Color layers: $1"),
        P(@"^Überlappung \(Bleed\): (.*)$", "Overlap (bleed): $1"),
        P(@"^Detail-Bereinigung: (.*)$", "Detail cleanup: $1"),
        P(@"^Glättung \(Kontur\): (.*)$", "Smoothing (contour): $1"),
        P(@"^Stegbreite: (.*)$", "Bridge width: $1"),
        P(@"^Sparsam (\d+)$", "Economy $1"),
        P(@"^Ausgewogen (\d+)$", "Balanced $1"),
        P(@"^Detailreich (\d+)$", "Detailed $1"),
        P(@"^Empfehlung: (\d+) Farbebenen \(ausgewogen\)$", "Recommendation: $1 color layers (balanced)"),
        P(@"^Abstand der Stege \(mm\): (.*)$", "Bridge spacing (mm): $1"),
        P(@"^Toleranz \(ΔE\): (.*)$", "Tolerance (ΔE): $1"),
        P(@"^Abweichung vom Mittel \(ΔE\): (.*)$", "Deviation from mean (ΔE): $1"),
        P(@"^Pinselgröße \(px\): (.*)$", "Brush size (px): $1"),
        P(@"^Weichheit \(Düsenabstand\): (.*)$", "Softness (nozzle distance): $1"),
        P(@"^Körnung: (.*)$", "Grain: $1"),
        P(@"^Spritzer: (.*)$", "Spatter: $1"),
        P(@"^Farbdeckung: (.*)$", "Paint coverage: $1"),
        P(@"^Schritt: (.*) von (.*) \(fertig\)$", "Step: $1 of $2 (done)"),
        P(@"^Schritt: (.*) von (.*)$", "Step: $1 of $2"),
        P(@"^(\d+) Dateien exportiert nach (.*)$", "$1 files exported to $2"),
        P(@"^(\d+) Ebenen berechnet in (.*) s$", "$1 layers computed in $2 s"),
        P(@"^Farbe ersetzt \((\d+) Pixel\)$", "Color replaced ($1 pixels)"),
        P(@"^Fläche geglättet \((\d+) Pixel\)$", "Area smoothed ($1 pixels)"),
        P(@"^Kern geladen \(Schnittstelle (.*)\)$", "Core loaded (interface $1)"),
        P(@"^Projekt geladen: (.*)$", "Project loaded: $1"),
        P(@"^Projekt gespeichert: (.*)$", "Project saved: $1"),
        P(@"^Bild geladen: (.*)$", "Image loaded: $1"),
        P(@"^Farbe übernommen: (.*)$", "Color taken: $1"),
        P(@"^Simulation fehlgeschlagen: (.*)$", "Simulation failed: $1"),
        P(@"^Ebene (\d+)$", "Layer $1"),
        P(@"^(.*) – bitte neu berechnen$", "$1 – please recompute"),
        P(@"^Die Palette „(.*)“ hat keine Farben\.$", "The palette “$1” has no colors."),
        P(@"^Palette „(.*)“ löschen\?$", "Delete palette “$1”?"),
        P(@"^Paletten verwalten – (\d+) Farbe\(n\) übernommen$", "Manage palettes – $1 color(s) added"),
        P(@"^Der Rechenkern \(StencilBridge\.dll\) konnte nicht geladen werden:", "The calculation core (StencilBridge.dll) could not be loaded:"),
    };

    /// <summary>
    /// Holds one record per watched pair of element and dependency property. The same element can
    /// appear in several entries, for example a Window with Title, Content and ToolTip.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// This field does not keep the element alive. Entries whose element is gone are removed
        /// in SetEnglish, and those of a closed window when it closes.
        /// </summary>
        public WeakReference<DependencyObject> Obj = null!;
        /// <summary>
        /// Identifies which text property of the element this entry rewrites. Watch matches on it
        /// together with the element identity to avoid duplicate entries.
        /// </summary>
        public DependencyProperty Prop = null!;
        /// <summary>The change handler; the descriptor holds it and the element until Release.</summary>
        public EventHandler Changed = null!;
        /// <summary>
        /// Holds the last German text seen for the property, never the English one. An empty value
        /// means no string has been seen yet. Such entries are neither translated in Watch nor
        /// rewritten by SetEnglish.
        /// </summary>
        public string De = "";
    }

    /// <summary>
    /// Grows with every watched property and is pruned when the language changes or a tracked
    /// window closes. It is static and unlocked, so all access has to happen on the UI thread,
    /// which WPF also requires for GetValue and SetValue on these elements.
    /// </summary>
    private static readonly List<Entry> Entries = new();
    /// <summary>
    /// Set only while Set writes a value. The change handler in Watch checks this flag and ignores
    /// its own write. Without the guard, the handler would store the English text as the German
    /// source, and switching back to German would keep showing English.
    /// </summary>
    private static bool _setting;

    /// <summary>
    /// Changed only by LoadSetting and SetEnglish. T reads this flag on every call, so every
    /// translation depends on it.
    /// </summary>
    public static bool English { get; private set; }
    /// <summary>
    /// Recomputed on each access: a settings.json inside an AirbrushStencilStudio folder under the
    /// user's application data directory.
    /// </summary>
    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AirbrushStencilStudio", "settings.json");

    /// <summary>
    /// Sets the flag directly without touching tracked elements. Texts that are already watched
    /// keep their current language until they change or SetEnglish runs, so this should be called
    /// before Track.
    /// </summary>
    public static void LoadSetting()
    {
        // Every failure falls back to German. This includes a missing file on first start,
        // unreadable JSON and values that are not strings, such as {"language": 1}.
        try
        {
            // The file must hold a JSON object whose values are all strings; anything else makes
            // the deserializer throw and ends in the catch.
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsPath));
            // Only the exact value "en" switches to English. "EN", "english", a missing key or a
            // null document all give German.
            English = d != null && d.TryGetValue("language", out var lang) && lang == "en";
        }
        catch { English = false; }
    }

    /// <summary>
    /// Called from SetEnglish only after the flag has changed. Any error is swallowed, so the new
    /// language still applies for this session but may not be there after a restart.
    /// </summary>
    private static void SaveSetting()
    {
        // The empty catch means that write failures (locked file, no permission) are never
        // reported to the caller.
        try
        {
            // Creates the AirbrushStencilStudio folder if needed; the directory name cannot be
            // null here because the path always has that parent folder.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Writes a fresh dictionary holding only the language key, so the whole file is
            // replaced. Any other keys that were in it are not kept.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(
                new Dictionary<string, string> { ["language"] = English ? "en" : "de" }));
        }
        catch { }
    }

    /// <summary>Übersetzt einen deutschen Text. Ohne englischen Modus unverändert.</summary>
    public static string T(string de)
    {
        // Null and empty strings pass through untouched. In German mode the input comes back as
        // is, without any lookup.
        if (!English || string.IsNullOrEmpty(de)) return de;
        // Exact lookup is the fast path and overrides every rule below.
        if (Exact.TryGetValue(de, out var ex)) return ex;
        // Rules are tried in array order and the first match wins. For example, "Schritt: 3 von 10
        // (fertig)" hits the "(fertig)" rule and becomes "Step: 3 of 10 (done)". If the general
        // "Schritt: (.*) von (.*)" rule came first, it would give "Step: 3 of 10 (fertig)".
        // Captured parts are copied and not translated: "Ebene 2: Himmel" becomes "Layer 2:
        // Himmel". Replace with count 1 rewrites only the first match. The final rule has no end
        // anchor, so only the German prefix is replaced and the text after the colon stays as it
        // was.
        foreach (var (rx, rep) in Patterns)
            if (rx.Match(de).Success) return rx.Replace(de, rep, 1);
        // Text with no table entry and no matching rule is shown in German.
        return de;
    }

    /// <summary>
    /// Builds one rule from a pattern and a replacement. Singleline lets "." match line breaks, so
    /// a rule such as "Simulation fehlgeschlagen: (.*)" also captures a multi-line error message
    /// into $1.
    /// </summary>
    private static (Regex, string) P(string rx, string rep) =>
        (new Regex(rx, RegexOptions.Singleline), rep);

    /// <summary>Beobachtet rekursiv alle Texte im Logischen Baum.</summary>
    public static void Track(DependencyObject root)
    {
        // The root is registered before its children. For a Window, a Closed handler is added as
        // well; calling Track twice on the same window adds a second handler, and the second
        // Release then finds no entries left.
        TrackOne(root);
        // A closed window lets go of its texts, so it and its elements can be collected.
        if (root is Window w) w.Closed += (_, _) => Release(w);
        // The logical tree can contain plain strings, such as a Button's string Content, and these
        // are skipped by the type test. Only elements present in the tree at this moment are
        // tracked; elements added later need their own Track call.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject d)
                Track(d);
    }

    /// <summary>
    /// The type tests are independent, not else-if, so one element can get several entries at once.
    /// </summary>
    private static void TrackOne(DependencyObject o)
    {
        // The Text of every TextBlock, whether it comes from XAML or is set in code later.
        if (o is TextBlock) Watch(o, TextBlock.TextProperty);
        // A window caption, stored and translated like any other text property.
        if (o is Window) Watch(o, Window.TitleProperty);
        // Window derives from ContentControl, so windows also land here. A Button with string
        // content is translated; content that is an element gives an empty De and is left alone.
        if (o is ContentControl) Watch(o, ContentControl.ContentProperty);
        // A HeaderedContentControl is also a ContentControl, so it gets both a Header and a
        // Content entry.
        if (o is HeaderedContentControl) Watch(o, HeaderedContentControl.HeaderProperty);
        // Every FrameworkElement is watched for its ToolTip, but only tooltips that are plain
        // strings are ever translated.
        if (o is FrameworkElement) Watch(o, FrameworkElement.ToolTipProperty);
    }

    /// <summary>
    /// Registers one element and property, remembers its German text, hooks its change
    /// notifications and translates it immediately when English is on.
    /// </summary>
    private static void Watch(DependencyObject o, DependencyProperty p)
    {
        // This linear scan keeps an element and property from being registered twice, for example
        // when Track runs again on the same tree. Entries whose element has been collected cannot
        // match. The cost grows with the list size.
        foreach (var e in Entries)
            if (e.Prop == p && e.Obj.TryGetTarget(out var t) && ReferenceEquals(t, o)) return;
        // The value is read before any translation, so De starts as the German text from XAML or
        // code. A non-string value becomes an empty string.
        var entry = new Entry { Obj = new WeakReference<DependencyObject>(o), Prop = p,
            De = (o.GetValue(p) as string) ?? "" };
        // The entry is added before the handler is hooked, so the list already holds it when the
        // first change arrives.
        Entries.Add(entry);
        // The descriptor is looked up for the element's runtime type. If there is none, the entry
        // is still kept and SetEnglish still rewrites it, but later changes are not noticed.
        var dpd = DependencyPropertyDescriptor.FromProperty(p, o.GetType());
        // Assigning the handler inside the argument stores the exact delegate instance in the
        // entry, which Release needs to unhook it.
        dpd?.AddValueChanged(o, entry.Changed = (_, _) =>
        {
            // Writes made by Set itself end here, so De never receives English text.
            if (_setting) return;
            // A null or non-string new value is ignored and De keeps the previous German text.
            if (o.GetValue(p) is not string cur) return;
            // Code always assigns German, so the new value becomes the source for every later
            // language switch.
            entry.De = cur;
            // In English mode the fresh German text is replaced at once. In German mode nothing is
            // written because the assigned text is already correct.
            if (English) Set(o, p, T(cur));
        });
        // The initial translation runs only in English mode and only for a string that is not
        // empty.
        if (English && entry.De.Length > 0) Set(o, p, T(entry.De));
    }

    /// <summary>Stops watching an element and its logical children, and drops their entries.</summary>
    private static void Release(DependencyObject o)
    {
        // ToList takes a snapshot first, because entries are removed from the same list inside the
        // loop.
        foreach (var e in Entries.Where(e => e.Obj.TryGetTarget(out var t) && ReferenceEquals(t, o)).ToList())
        {
            // The same runtime type gives the same descriptor used in Watch, so the exact stored
            // delegate is removed. This frees the element from the descriptor's references.
            DependencyPropertyDescriptor.FromProperty(e.Prop, o.GetType())?.RemoveValueChanged(o, e.Changed);
            Entries.Remove(e);
        }
        // Recurses through the logical tree, so closing a window releases all its descendants. As
        // in Track, strings in the tree are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(o))
            if (child is DependencyObject d)
                Release(d);
    }

    /// <summary>
    /// The single write path for translated or restored text. It skips no-op writes and raises the
    /// guard around real ones.
    /// </summary>
    private static void Set(DependencyObject o, DependencyProperty p, string v)
    {
        // If the value is already equal, nothing is written and no change notification fires. This
        // covers texts whose English form matches the German, such as "Extras", and restoring
        // German text that is already shown.
        if ((o.GetValue(p) as string) == v) return;
        // Raised just before SetValue so the change handler that fires for this write returns
        // immediately.
        _setting = true;
        // The finally block resets the guard even if SetValue throws. Otherwise every later text
        // change would be ignored.
        try { o.SetValue(p, v); } finally { _setting = false; }
    }

    /// <summary>
    /// Switches the language, saves it and rewrites every tracked text that is still alive.
    /// </summary>
    public static void SetEnglish(bool en)
    {
        // Repeating the same language changes nothing and does not write the settings file.
        if (English == en) return;
        // The flag must change before the loop, because T returns German unchanged while English
        // is false.
        English = en;
        // Saved before any text is rewritten. Dead entries are pruned just below, before the loop.
        SaveSetting();
        // tote Einträge entfernen
        Entries.RemoveAll(e => !e.Obj.TryGetTarget(out _));
        // The loop works on a copy, and only entries with a known German text are touched. English
        // writes T of the stored German. German writes the stored text back, which is the latest
        // German assigned while English was shown, not necessarily the XAML original.
        foreach (var e in Entries.ToList())
            if (e.Obj.TryGetTarget(out var o) && e.De.Length > 0)
                Set(o, e.Prop, en ? T(e.De) : e.De);
    }
}
