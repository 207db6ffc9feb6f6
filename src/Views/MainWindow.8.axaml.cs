using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using WelnoZa.UI.Interop;
using System;
using System.Net.Http;
using System.Text.Json;

namespace WelnoZa.UI.Views
{
    public partial class MainWindow : Window
    {
        // ─── interruttore A Colori / Bianco e Nero ───
        // Riferimenti ai pezzi visivi dello switch: lo stato si applica in un
        // colpo solo (sfondo colorato, etichette, pomello, cursore e tooltip).
        private sealed class ColorSwitchVisual
        {
            public required Avalonia.Controls.Border ColorBgLayer { get; init; }
            public required Avalonia.Controls.TextBlock ColorText { get; init; }
            public required Avalonia.Controls.TextBlock BwText { get; init; }
            public required Avalonia.Media.TranslateTransform KnobTransform { get; init; }
            public required Avalonia.Controls.Border RootBorder { get; init; }

            /// Con `lockedBw` lo switch resta su Bianco e Nero, semitrasparente
            /// e non cliccabile (la stampante non stampa a colori).
            /// Con `animate` false le transizioni sono tolte per questo cambio e poi rimesse.
            public void SetState(bool aColori, bool lockedBw = false, bool animate = true)
            {
                var bgTransitions = ColorBgLayer.Transitions;
                var colorTransitions = ColorText.Transitions;
                var bwTransitions = BwText.Transitions;
                var knobTransitions = KnobTransform.Transitions;
                if (!animate)
                {
                    ColorBgLayer.Transitions = null;
                    ColorText.Transitions = null;
                    BwText.Transitions = null;
                    KnobTransform.Transitions = null;
                }
                // A lock forces the black-and-white look even when aColori is true, so the
                // caller's colour flag is ignored while lockedBw holds.
                bool coloriAttivi = !lockedBw && aColori;
                ColorBgLayer.Opacity = coloriAttivi ? 1.0 : 0.0;
                ColorText.Opacity = coloriAttivi ? 1.0 : 0.0;
                BwText.Opacity = coloriAttivi ? 0.0 : 1.0;
                // The knob slides 36 units to the right for colour and sits at 0 for
                // black-and-white.
                KnobTransform.X = coloriAttivi ? 36.0 : 0.0;
                // Only the lock dims the whole switch; plain black-and-white mode stays at full
                // opacity.
                RootBorder.Opacity = lockedBw ? 0.45 : 1.0;
                // The hand cursor appears only when the switch can be clicked, and the default
                // cursor marks the locked state.
                RootBorder.Cursor = lockedBw ? Cursor.Default : new Cursor(StandardCursorType.Hand);
                // The lock tooltip takes precedence over both mode tooltips, so a locked switch
                // never invites a click.
                ToolTip.SetTip(RootBorder, lockedBw
                    ? "Bloccato in Bianco e Nero (la stampante selezionata non stampa a colori)"
                    : coloriAttivi
                        ? "Modalità A Colori (clicca per Bianco e Nero)"
                        : "Modalità Bianco e Nero (clicca per A Colori)");
                if (!animate)
                {
                    ColorBgLayer.Transitions = bgTransitions;
                    ColorText.Transitions = colorTransitions;
                    BwText.Transitions = bwTransitions;
                    KnobTransform.Transitions = knobTransitions;
                }
            }
        }

        // ─── Galleria ───
        // Una miniatura della galleria con i suoi strati visivi (ombra normale,
        // bagliore e bordo dello stato attivo, etichetta) e le trasformazioni
        // di scala e di attrazione.
        private sealed class GalleryThumbEntry
        {
            /// <summary>
            /// This is the face this thumbnail shows, matching the indices held in
            /// GalleryDirectItem.FaceIndices.
            /// </summary>
            public required int FaceIdx { get; init; }
            public required Avalonia.Controls.Control RootControl { get; init; }
            /// <summary>
            /// Scale and attraction offset are separate transforms, so the hover scale and the
            /// magnet shift can change independently.
            /// </summary>
            public required Avalonia.Media.ScaleTransform ScaleTx { get; init; }
            public required Avalonia.Media.TranslateTransform MagnetTx { get; init; }
            public required Avalonia.Controls.Border ThumbBorder { get; init; }
            public required Avalonia.Controls.Border NormalShadowBorder { get; init; }
            public required Avalonia.Controls.Border ActiveGlowBorder { get; init; }
            public required Avalonia.Controls.Border ActiveBorderOverlay { get; init; }
            public required Avalonia.Controls.Image ThumbImage { get; init; }
            public required Avalonia.Controls.Border LabelPill { get; init; }
            public required Avalonia.Controls.TextBlock LabelText { get; init; }
            public required bool IsRetro { get; init; }
            /// <summary>
            /// This stays settable while the other visual parts are fixed at creation, so it can
            /// change after the thumbnail is built.
            /// </summary>
            public bool HasRipetizioni { get; set; }
            public bool IsHovered { get; set; }
        }

        // Elemento diretto della galleria: una miniatura singola o un gruppo,
        // con le facce e i documenti che rappresenta.
        private sealed class GalleryDirectItem
        {
            public required Avalonia.Controls.Control Control { get; init; }
            /// <summary>
            /// A single thumbnail is expected to hold one face, and a group holds several faces
            /// together with the documents in DocIndices.
            /// </summary>
            public required System.Collections.Generic.List<int> FaceIndices { get; init; }
            public required System.Collections.Generic.HashSet<int> DocIndices { get; init; }
            public required bool IsGrouped { get; init; }
        }

        // ─── coda di stampa ───
        // Riflesso animato sulla card di un elemento della coda.
        private sealed class CardShimmerVisual
        {
            /// <summary>
            /// This ties the sheen visual to a queue item by id rather than by its position in the
            /// list.
            /// </summary>
            public required ulong ItemId { get; init; }
            public required Avalonia.Controls.Border RootHost { get; init; }
            public required Avalonia.Controls.Border SheenBar { get; init; }
            public required Avalonia.Controls.Border AmbientGlow { get; init; }
            public required Avalonia.Media.TranslateTransform SheenTx { get; init; }
            public bool IsActive { get; set; }
            /// <summary>
            /// The boost window runs from BoostStartMs to BoostUntilMs on a millisecond clock.
            /// </summary>
            public double BoostUntilMs { get; set; }
            public double BoostStartMs { get; set; }
        }

        // Voce dello storico annulla della coda: istantanea degli elementi
        // più l'elemento (o l'indice di ripiego) da riselezionare.
        private sealed class QueueHistoryEntry
        {
            /// <summary>
            /// This is a whole copy of the queue at the moment of the entry, and undo restores it
            /// as it stands.
            /// </summary>
            public required System.Collections.Generic.List<CodaItemDto> Snapshot { get; init; }
            public required string Descrizione { get; init; }
            public required DateTime TimestampUtc { get; init; }
            public required UndoCategory Category { get; init; }
            /// <summary>
            /// This is the item to reselect after undo; FallbackIndex is used when no target id is
            /// set.
            /// </summary>
            public ulong? TargetItemId { get; init; }
            public int? FallbackIndex { get; init; }
        }

        // ─── aggiornamenti ───
        internal sealed record WelnoZaUpdateInfo(
            string CurrentVersion,
            string LatestVersion,
            bool UpdateAvailable,
            string ReleaseDate,
            string Notes,
            string DownloadUrl);

        // ─── tour guidato ───
        // Un passo del tour: titolo, testo, controllo da evidenziare e lato
        // della card.
        private sealed record TourStepSpec(
            string Titolo,
            string Descrizione,
            Func<Avalonia.Controls.Control> TargetResolver,
            bool CardOnRight);
    }
}
