/*
 * Holds short German and English help texts for the settings sections of a WPF window and turns a
 * section key into a list of title/text items. SectionTexts keeps one static table that maps each
 * key to tuples of German title, German text, English title and English text. Its static
 * constructor builds combined sections by copying entries out of the base sections, then extends,
 * trims or replaces some base sections. An Expander carries its key in the attached Section.Key
 * property, and SectionInfoConverter turns such a key into items in the language chosen at that
 * moment. Section.RefreshInfo re-sets every key in a visual tree so that bindings on those keys
 * run again, for example after the language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace AssWin;

/// <summary>
/// Kurze Erklärungen zu den Reglern und Schaltern je Bereich.
/// </summary>
public static class SectionTexts
{
    // titleDe, textDe, titleEn, textEn
    static readonly Dictionary<string, (string titleDe,string bodyDe,string titleEn,string bodyEn)[]> Data = new()
    {
        ["vorlage"] = new[]
        {
            ("Bild öffnen","Motiv öffnen (PNG, JPG …). Am besten klare Farbflächen; Verläufe vorher mit „Bildbearbeitung“ glätten.","Open image","Open a motif (PNG, JPG …). Clear colour areas work best; smooth gradients first with “Image editing”."),
            ("Projekt speichern / öffnen","Speichert alles – Bild, Ebenen, Farben, Namen, Bearbeitungen und Einstellungen – in einer .abstencil-Datei.","Save / open project","Saves everything – image, layers, colours, names, edits and settings – in one .abstencil file."),
        },
        ["motiv"] = new[]
        {
            ("Motivbreite / Rahmen","Breite des Motivs auf dem Malgrund und der Folienrand rundherum (dort sitzen Passmarken und Beschriftung).","Motif width / frame","Width of the motif on the substrate and the foil margin around it (registration marks and lettering sit there)."),
            ("Materialprofil","Materialprofil der Folie (Stegbreite, Rand, Schnittgeschwindigkeit).","Material profile","Material profile of the foil (bridge width, margin, cutting speed)."),
            ("Malgrund","Farbe des Untergrunds. Bildfarben in dieser Farbe bekommen keine Folie, der Malgrund liefert sie schon.","Substrate","Colour of the surface. Image colours that match it get no foil, the substrate already provides them."),
            ("Malgrund-Toleranz","Wie nah eine Bildfarbe am Malgrund liegen darf, um wegzufallen (Farbabstand ΔE). Standard 10.","Substrate tolerance","How close an image colour may be to the substrate to drop out (colour difference ΔE). Default 10."),
            ("Hintergrund entfernen","Erkennt den Hintergrund am Bildrand (oder Transparenz) und macht ihn zur Malgrundfarbe. Mit „Maske“ lässt sich die Erkennung von Hand ausmalen oder abziehen.","Remove background","Detects the background at the image edge (or transparency) and turns it into the substrate colour. “Mask” lets you paint the detection by hand."),
            ("Format","Größe des Malgrunds. Die Vorschau zeigt sie als gepunkteten Rahmen, dazu die Passermarken.","Format","Size of the substrate. The preview shows it as a dotted frame, plus the registration marks."),
            ("Bleach-Modus","Für Bleichverfahren auf dunklem Textil: eine einzige Schablone, freigelegt werden alle Flächen außer der dunkelsten.","Bleach mode","For bleach on dark fabric: a single stencil that exposes every area except the darkest."),
        },
        ["farben"] = new[]
        {
            ("Farbpalette","Farbpalette für Namen und Pipette (z. B. eigene Airbrush-Farben). „Paletten verwalten“ öffnet den Editor.","Colour palette","Palette for names and the eyedropper (e.g. your own airbrush colours). “Manage palettes” opens the editor."),
            ("Farbebenen","Anzahl der Farbfolien ohne Malgrund. Mehr Ebenen = mehr Farbtöne, aber mehr Schneid- und Sprüharbeit. Typisch 3–6. Der Wert ist eine Obergrenze: Unterscheidet das Bild weniger Farben, entstehen weniger Ebenen.","Colour layers","Number of colour foils without the substrate. More layers = more tones but more cutting and spraying. Typically 3–6. The value is an upper limit: if the image has fewer colours, fewer layers result."),
            ("Überlappung (Bleed)","Farbflächen werden etwas größer geschnitten, damit sie sich leicht überlappen und keine Blitzer entstehen.","Overlap (bleed)","Colour areas are cut slightly larger so they overlap a little and leave no gaps."),
            ("Detail-Bereinigung","Entfernt Krümel und kleine Löcher unter der eingestellten Größe. Dünne Linien bleiben erhalten.","Detail clean","Removes specks and tiny holes below the set size. Thin lines are kept."),
            ("Vektorisierung","Glatte Kurven (Bézier): weiche, saubere Linien mit wenigen Punkten, meist die beste Wahl. Präzise (Polygone): folgt dem Bild Punkt für Punkt, mehr Knoten, dafür sehr genau.","Vectorization","Smooth curves (Bézier): soft, clean lines with few points, usually the best choice. Precise (polygons): follows the image point by point, more nodes but very exact."),
            ("Glättung","Wie stark Konturen vereinfacht werden. Höher = weniger Knoten, sanftere Kurven. Typisch Stufe 3.","Smoothing","How strongly contours are simplified. Higher = fewer nodes, softer curves. Typically level 3."),
        },
        ["stege"] = new[]
        {
            ("Stegbreite / Steg-Stil","Breite und Form der Stege, die Folieninseln halten. Breiter = stabiler, aber deutlicher sichtbar.","Bridge width / style","Width and shape of the bridges that hold foil islands. Wider = sturdier but more visible."),
            ("Stabile Stege / Abstand","Große Inseln bekommen automatisch mehrere, rundum verteilte und breitere Stege. Der Abstand ist der höchste Abstand zwischen zwei Stegen entlang des Inselrands.","Stable bridges / spacing","Large islands automatically get several, evenly spread and wider bridges. Spacing is the largest distance between two bridges along the island edge."),
            ("Max. Steglänge","Kleine Reste, die weiter als dieser Wert von der Folie entfernt liegen, werden entfernt statt mit langen Stegen verbunden. 0 = unbegrenzt. Große Motivteile bleiben immer erhalten.","Max. bridge length","Small leftovers farther from the foil than this value are removed instead of being joined with long bridges. 0 = unlimited. Large motif parts are always kept."),
            ("Teilung A/B (Split)","Jede Farbe auf zwei Folien mit versetzten Stegen: was Teil A abdeckt, sprüht Teil B frei – keine Steg-Schatten.","Split A/B","Each colour on two foils with offset bridges: what part A covers, part B sprays free – no bridge shadows."),
        },
        ["klebefolie"] = new[]
        {
            ("Klebefolien-Modus","Für Maskierfilm vom Plotter: eine Folie ohne Stege, Farben werden nacheinander ausgelöst. Danach neu berechnen.","Adhesive foil mode","For masking film from a plotter: one foil without bridges, colours are weeded one after another. Recalculate afterwards."),
            ("Entgitter-Linien","Zusätzliche Schnittlinien in großen Restflächen, damit sich der Abfall leichter abziehen lässt. Raster = Kantenlänge der Felder, Abstand = Mindestabstand zu den Konturen.","Weeding lines","Extra cut lines in large leftover areas so the waste peels off more easily. Grid = edge length of the cells, distance = minimum gap to the contours."),
        },
        ["spray"] = new[]
        {
            ("Simulation in der Vorschau","Zeigt, wie das Motiv gesprüht aussehen würde (weiche Kanten, Körnung, Spritzer).","Simulation in the preview","Shows how the motif would look sprayed (soft edges, grain, spatter)."),
            ("Pistole","Fertige Einstellungen je Pistole bzw. Düsengröße. Richtwerte, die Regler lassen sich frei anpassen.","Airbrush gun","Ready-made settings per gun or nozzle size. Guide values; the sliders can be adjusted freely."),
            ("Weichheit / Körnung / Spritzer / Farbdeckung","Weichheit = Düsenabstand, Körnung = Struktur des Farbnebels, Spritzer = einzelne Tropfen, Farbdeckung = wie deckend die Farbe aufgetragen wird.","Softness / grain / spatter / flow","Softness = nozzle distance, grain = structure of the paint mist, spatter = single droplets, flow = how opaque the paint goes on."),
        },
        ["bearbeitung"] = new[]
        {
            ("Fläche glätten","Klick macht die Fläche zu einem Ton (Mittelwert oder gewählte Farbe).","Smooth area","A click turns the area into one tone (average or the chosen colour)."),
            ("Pinsel","Malt mit der gewählten Farbe. Mit „nur auf ähnliche Farbe“ ändert er nur Bildpunkte, die der Farbe am Startpunkt ähneln – Kanten bleiben scharf.","Brush","Paints with the chosen colour. With “only similar colour” it changes only pixels close to the colour at the start point – edges stay sharp."),
            ("Farbe ersetzen","Klick ersetzt diese Farbe im ganzen Bild durch die gewählte.","Replace colour","A click replaces that colour in the whole image with the chosen one."),
            ("Pipette","Nimmt eine Farbe aus dem Bild als Pinselfarbe. Die rechte Maustaste verschiebt die Ansicht.","Eyedropper","Takes a colour from the image as the brush colour. The right mouse button pans the view."),
        },
        ["passmarken"] = new[]
        {
            ("Folien je Teil","Verteilt die Öffnungen jeder Folie auf mehrere Teilfolien (A1, A2 … / B1, B2 …), damit die Folien bei vielen Löchern steifer bleiben. Keine neuen Stege, jede Öffnung bleibt ganz. In der Vorschau wählst du oben eine einzelne Teilfolie.","Foils per part","Spreads the openings of each foil across several sub-foils (A1, A2 … / B1, B2 …) so the foils stay stiffer with many holes. No new bridges, every opening stays whole. In the preview you pick a single sub-foil at the top."),
            ("Passmarken setzen","Marken in den Ecken zum genauen Übereinanderlegen der Folien; „Loch“ = runde Löcher für Stifte statt Kreuze.","Registration marks","Marks in the corners to line up the foils exactly; “hole” = round holes for pins instead of crosses."),
            ("Überschnitt","Schnitt läuft am Konturende etwas weiter, damit sich Ausschnitte sauber lösen. Für Plotter, typisch 0,5 mm.","Overcut","The cut runs a little past the contour end so cut-outs release cleanly. For plotters, typically 0.5 mm."),
            ("Beschriftung gravieren","Schreibt Ebenennummer und Name in den Folienrand.","Engrave lettering","Writes the layer number and name into the foil margin."),
        },
        ["ebene"] = new[]
        {
            ("Name / Farbe / Rezept","Name und Farbe der gewählten Ebene sowie die Farbmischung für das Job-Sheet.","Name / colour / recipe","Name and colour of the selected layer and the colour mix for the job sheet."),
            ("Hell → Dunkel sortieren","Sortiert die Ebenen nach Helligkeit – helle Farben zuerst sprühen.","Sort light → dark","Sorts the layers by brightness – spray light colours first."),
            ("Voreinstellungen","Speichert die aktuellen Einstellungen der Bereiche (Material, Farben, Geometrie, Fertigung) unter einem Namen. „Laden“ stellt sie wieder her, „Löschen“ entfernt sie. Bild und Ebenen bleiben unberührt.","Presets","Saves the current settings of the sections (material, colours, geometry, production) under a name. “Load” restores them, “Delete” removes them. Image and layers stay untouched."),
            ("Steg setzen","Ebene wählen, dann Start- und Endpunkt im Bild klicken. Die Punkte rasten auf der Kontur ein.","Set bridge","Select a layer, then click start and end point in the image. The points snap to the contour."),
        },
    };

    /// <summary>
    /// Looks up one base entry by its German title, which serves as the identifier in both
    /// languages. If several entries in a section had the same German title, only the first would
    /// be returned.
    /// </summary>
    static (string titleDe, string bodyDe, string titleEn, string bodyEn) Entry(string key, string titleDe)
    {
        // Data[key] throws KeyNotFoundException for an unknown section. A title that is not found
        // does not throw: Array.Find then returns the default tuple, so all four strings are null.
        return Array.Find(Data[key], x => x.titleDe == titleDe);
    }

    /// <summary>
    /// Builds a section from (section key, German title) pairs and keeps their order. The result
    /// holds copies of the tuples, so later changes to the source sections do not affect it. An
    /// empty argument list gives an empty array.
    /// </summary>
    internal static (string titleDe,string bodyDe,string titleEn,string bodyEn)[] Compose(params (string key,string titleDe)[] p)
    {
        // ToArray runs the lookups at once. Composed sections are therefore fixed when the static
        // constructor runs, before any base section is changed.
        return p.Select(q => Entry(q.key,q.titleDe)).ToArray();
    }

    /// <summary>
    /// Static field initializers run before this body, so Data already holds the base sections
    /// here. The order of the steps below matters. "material" copies two "farben" entries before
    /// "farben" drops them, and "extras" copies two "ebene" entries before "ebene" is replaced. If
    /// either rebuild moved earlier, Entry would find nothing and fill those slots with all-null
    /// tuples.
    /// </summary>
    static SectionTexts()
    {
        // Zusammengesetzte Bereiche aus Einträgen der Basisbereiche
        Data["material"] = Compose(("motiv","Malgrund"),("motiv","Malgrund-Toleranz"),("motiv","Format"),("motiv","Hintergrund entfernen"),("motiv","Materialprofil"),("farben","Farbpalette"),("farben","Vektorisierung"));
        // "Geometrie" only takes entries from sections that the constructor never trims or
        // replaces, so its position among the Compose calls does not matter.
        Data["geometrie"] = Compose(("motiv","Motivbreite / Rahmen"),("stege","Stegbreite / Steg-Stil"),("stege","Stabile Stege / Abstand"),("stege","Max. Steglänge"),("passmarken","Passmarken setzen"),("passmarken","Überschnitt"));
        // "Passmarken setzen" also appears in "geometrie", so the same text is shown under both
        // keys. Each section holds its own copy of the tuple.
        Data["fertigung"] = Compose(("stege","Teilung A/B (Split)"),("passmarken","Passmarken setzen"),("passmarken","Folien je Teil"),("klebefolie","Klebefolien-Modus"),("klebefolie","Entgitter-Linien"),("motiv","Bleach-Modus"),("passmarken","Beschriftung gravieren"));
        // After this call "Voreinstellungen" and "Hell → Dunkel sortieren" remain reachable under
        // "extras" even though "ebene" later loses them.
        Data["extras"] = Compose(("ebene","Hell → Dunkel sortieren"),("ebene","Voreinstellungen"));
        // Spray: „Sprühprofil aus Foto“ ergänzen
        Data["spray"] = Data["spray"].Concat(new (string,string,string,string)[]{
            ("Sprühprofil aus Foto","Foto deines gesprühten Ergebnisses laden (frontal, gleichmäßig beleuchtet). Weichheit, Körnung und Spritzer werden passend eingestellt und als „Mein Profil“ gespeichert. Richtwert.","Spray profile from photo","Load a photo of your sprayed result (frontal, evenly lit). Softness, grain and spatter are set to match and saved as “My profile”. Guide value.")
        }).ToArray();
        // Bearbeitung: Farbfamilie und Schnittsimulation ergänzen
        Data["bearbeitung"] = Data["bearbeitung"].Concat(new (string,string,string,string)[]{
            ("Farbfamilie","Wählt alle Töne einer Farbe (nach Farbton oder Ähnlichkeit, wahlweise nur zusammenhängend). Die Auswahl wird markiert; „Anwenden“ macht sie zu einem Ton oder färbt sie ein, „Verwerfen“ lässt das Bild unverändert.","Colour family","Selects all tones of a colour (by hue or similarity, optionally connected only). The selection is highlighted; “Apply” turns it into one tone or recolours it, “Discard” leaves the image unchanged."),
            ("Schnittsimulation","Spielt den Schnitt der aktiven Ebene als Animation ab (Knopf in der Werkzeugleiste über dem Bild).","Cut simulation","Plays the cut of the active layer as an animation (button in the toolbar above the image).")
        }).ToArray();
        // "Werkstatt" is a new key whose five entries are written here in full rather than
        // composed, so no other section depends on it.
        Data["werkstatt"] = new[]
        {
            ("Werkstatt analysieren","Schätzt je Folie den Farbverbrauch in ml, den Überspray-Bedarf (abkleben?) und prüft, ob die Sprühreihenfolge hell → dunkel günstiger wäre. Richtwerte.","Analyse workshop","Estimates paint use per foil in ml, overspray risk (masking needed?) and whether light → dark order would be better. Guide values."),
            ("Schwachstellen","Findet dünne, bruchgefährdete Stege. „Verschmelzen“ entfernt sie, „Verbreitern“ bringt sie auf die Mindestbreite. „Berechnen“ stellt den Ausgangszustand wieder her.","Weak spots","Finds thin, fragile bridges. “Merge” removes them, “Widen” brings them to the minimum width. “Compute” restores the original state."),
            ("Kosten & Zeit","Rechnet Folie, Schneidzeit (nach Materialgeschwindigkeit) und Farbe zu einer Kostenschätzung je Motiv zusammen.","Costs & time","Adds up foil, cutting time (by material speed) and paint to a cost estimate per motif."),
            ("Große Motive: Kacheln","Teilt ein Motiv, das nicht auf das Plotterbett passt, in überlappende Kacheln und exportiert jede als eigenen Satz.","Large motifs: tiles","Splits a motif that does not fit the plotter bed into overlapping tiles and exports each as its own set."),
            ("Berichte & Serien","Projekt-Bericht als PDF, jede Folie als farbiges PNG, oder mehrere Bilder mit den aktuellen Einstellungen am Stück exportieren.","Reports & series","Project report as PDF, every foil as coloured PNG, or export several images in one go with the current settings."),
        };
        // Matching is by exact German title. After this filter "farben" keeps four entries:
        // Farbebenen, Überlappung, Detail-Bereinigung and Glättung. The copies in "material" stay
        // as they are.
        Data["farben"] = Data["farben"].Where(x => x.titleDe != "Farbpalette" && x.titleDe != "Vektorisierung").ToArray(); // stehen unter "material"
        // Appends two entries, so "vorlage" grows from two to four entries. Concat with ToArray
        // creates a new array that replaces the old one in the dictionary.
        Data["vorlage"] = Data["vorlage"].Concat(new (string,string,string,string)[]{
            ("Stege / Steg zurück","„Stege“ schaltet das Setzen manueller Stege ein: erst Start-, dann Endpunkt auf einer Kontur anklicken. „Steg zurück“ nimmt den letzten Steg der aktiven Ebene wieder weg.","Bridges / Undo bridge","“Bridges” turns on placing manual bridges: click a start, then an end point on a contour. “Undo bridge” removes the last bridge of the active layer."),
            ("Vorschau / Farben / Reset","„Vorschau“ blendet die Schnittkonturen der aktiven Ebene ein oder aus, „Farben“ das Originalbild darunter. „Reset“ setzt alle Einstellungen auf die Grundwerte zurück, das Bild bleibt geladen.","Preview / Colours / Reset","“Preview” shows or hides the cut contours of the active layer, “Colours” the original image beneath them. “Reset” sets all settings back to defaults; the image stays loaded.")
        }).ToArray();
        // Replaces the whole "ebene" array with a single entry. Any section that needs the old
        // "ebene" entries must be composed before this line.
        Data["ebene"] = new[] {
            ("Rezept / Farbmischung","Farbmischung der gewählten Ebene für das Job-Sheet. Name und Farbe der Ebene änderst du direkt in der Ebenenliste.","Recipe / colour mix","Colour mix of the selected layer for the job sheet. Change name and colour of a layer directly in the layer list."),
        };
    }

    /// <summary>
    /// Uses the dictionary's default string comparison, so keys are case-sensitive. The answer
    /// covers base, composed and added keys alike, because all of them exist once the static
    /// constructor has finished.
    /// </summary>
    public static bool Has(string key) => Data.ContainsKey(key);

    /// <summary>
    /// Returns a new list on every call, with the language fixed at call time. A list obtained
    /// earlier does not follow a later language switch; the caller has to ask again, which is what
    /// RefreshInfo triggers through the bindings.
    /// </summary>
    public static List<SectionInfoItem> Items(string key)
    {
        // The list is created before the lookup so that an unknown key gives an empty list instead
        // of an exception.
        var r = new List<SectionInfoItem>();
        // TryGetValue throws on a null key. SectionInfoConverter filters out null before it calls
        // this method.
        if (!Data.TryGetValue(key, out var d)) return r;
        // Items keep the order of the stored array. For "farben" that is the order left after the
        // filter in the static constructor.
        foreach (var i in d)
        {
            // Unpacks all four strings. Only one language pair is used for each item.
            var (titleDe,bodyDe,titleEn,bodyEn) = i;
            // Reads Loc.English once per entry. If it changed while the loop was running, one list
            // could mix both languages.
            r.Add(Loc.English
                ? new SectionInfoItem { Title = titleEn, Text = bodyEn }
                : new SectionInfoItem { Title = titleDe, Text = bodyDe });
        }
        // An empty list means either an unknown key or an empty section; the caller cannot tell
        // these apart.
        return r;
    }
}

/// <summary>Angehängte Eigenschaft Key, die einem Expander seinen Bereich zuordnet.</summary>
public static class Section
{
    /// <summary>
    /// Registered as an attached property with null as the default, so an element without a key
    /// reads null, and RefreshInfo skips it.
    /// </summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(Section), new PropertyMetadata(null));
    /// <summary>
    /// The cast is safe only because the property is registered with type string; any value that is
    /// set must be a string or null.
    /// </summary>
    public static string GetKey(DependencyObject d) => (string)d.GetValue(KeyProperty);
    /// <summary>
    /// Setting the value raises a property change only if it differs from the current one.
    /// RefreshInfo relies on this by going through null first.
    /// </summary>
    public static void SetKey(DependencyObject d, string v) => d.SetValue(KeyProperty, v);

    /// <summary>
    /// Walks the whole visual tree below root depth first and recurses into every child, including
    /// the children of each Expander. Only elements that are in the visual tree at the time of the
    /// call are reached.
    /// </summary>
    public static void RefreshInfo(DependencyObject root)
    {
        // A leaf element has zero children, so the loop body does not run and the recursion stops
        // there.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i=0;i<n;i++)
        {
            var c = VisualTreeHelper.GetChild(root,i);
            // Only Expanders are refreshed. A key attached to any other element type is left
            // alone, but that element's children are still searched.
            if (c is Expander ex)
            {
                var key = GetKey(ex);
                // Expanders without a key are not touched, so no binding sees a null key that it
                // did not have before.
                if (key != null)
                {
                    // einmal auf null und zurück setzen, damit Bindungen neu ausgewertet werden
                    SetKey(ex,null);
                    // Restores the original key. Example: "spray" → null → "spray" gives two real
                    // changes, so a converter bound to the key runs again and builds the list in
                    // the current language. Setting "spray" again directly would raise no change
                    // at all.
                    SetKey(ex,key);
                }
            }
            // The recursion runs for every child, whether or not it is an Expander. This reaches
            // Expanders nested inside other Expanders or panels.
            RefreshInfo(c);
        }
    }
}

/// <summary>Konverter: Expander-Key -> Items.</summary>
public class SectionInfoConverter : IValueConverter
{
    /// <summary>
    /// Turns a section key into its help items. The target type, the parameter and the culture are
    /// ignored, and the language comes from Loc.English rather than from the culture argument.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Null or any value that is not a string gives an empty list, so the target always
        // receives a list and SectionTexts.Items is never called with null.
        if (value is not string key) return new List<SectionInfoItem>();
        // Unknown string keys also give an empty list, because Items handles the missing key
        // itself.
        return SectionTexts.Items(key);
    }
    /// <summary>
    /// Only one-way conversion is supported. A binding that tries to write back to the key gets
    /// NotSupportedException.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Ein Eintrag der Bereichsbeschreibung: Überschrift und Text.</summary>
public class SectionInfoItem
{
    /// <summary>
    /// The empty default applies only when no value is assigned. Items assigns the tuple strings,
    /// and these are null when Compose was given a German title that does not exist.
    /// </summary>
    public string Title { get; set; } = "";
    /// <summary>
    /// Holds the body text in the same language as Title, because Items sets both from the same
    /// language pair.
    /// </summary>
    public string Text { get; set; } = "";
}
