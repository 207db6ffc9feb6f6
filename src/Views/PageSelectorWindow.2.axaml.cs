using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using WelnoZa.Core.PdfPointCloud;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelnoZa.UI.Views;

/// <summary>
/// Finestra modale flyout-style per la selezione pagina.
/// </summary>
public partial class PageSelectorWindow : AcrylicModalWindow
{
	private void AggiornaSliderSelettorePagine()
	{
		double maxOff = PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height;
		double trackH = Math.Max(24, PageSelectorSliderHost.Bounds.Height);
		PageSelectorSliderHost.IsVisible = true;
		// Content that does not scroll shows a dimmed, non-interactive slider with the knob parked
		// at the top.
		if (maxOff <= 1)
		{
			PageSelectorSliderHost.Opacity = 0.48;
			PageSelectorSliderHost.Cursor = Cursor.Default;
			PageSelectorTopShadow.Opacity = 0;
			PageSelectorBottomShadow.Opacity = 0;
			PageSelectorSliderFill.Height = 10;
			PageSelectorSliderKnob.Margin = new Thickness(0, Math.Max(0, 5 - PageSelectorSliderKnob.Height * 0.5), 0, 0);
		}
		else
		{
			PageSelectorSliderHost.Opacity = 1;
			PageSelectorSliderHost.Cursor = new Cursor(StandardCursorType.Hand);
			double off = PageSelectorScrollViewer.Offset.Y;
			// A 1.5-pixel tolerance avoids showing a shadow for sub-pixel leftover offset.
			PageSelectorTopShadow.Opacity = off > 1.5 ? 1 : 0;
			PageSelectorBottomShadow.Opacity = (maxOff - off) > 1.5 ? 1 : 0;
			double centerY = OttieniCentroIndicatoreSelettorePagine();
			PageSelectorSliderFill.Height = Math.Clamp(centerY + 5, 10, trackH);
			PageSelectorSliderKnob.Margin = new Thickness(0, Math.Max(0, centerY - PageSelectorSliderKnob.Height * 0.5), 0, 0);
		}
	}

	private void ImpostaScrollSelettorePagineDaPosizione(double pointerY)
	{
		double maxOff = PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height;
		if (maxOff <= 1)
			return;
		PageSelectorScrollViewer.Offset = new Vector(PageSelectorScrollViewer.Offset.X, CalcolaScrollSelettorePagineDaPosizione(pointerY));
	}

	private void FermaAnimazioneSelettorePagine()
	{
		// Incrementiamo l'ID: l'animazione in corso si accorge di non essere più
		// la più recente e si ferma da sola al prossimo frame.
		Interlocked.Increment(ref _pageSelScrollAnimId);
	}

	/// <summary>
	/// Anima lo scroll del selettore pagine verso <paramref name="targetY"/> in <paramref name="durationMs"/> ms
	/// con ease cubic-in-out, sfruttando il vsync della finestra (niente Task.Delay).
	/// </summary>
	private void AvviaScrollSelettorePagineMorbido(double targetY, double durationMs)
	{
		// Cancella un'eventuale animazione in volo impostando un nuovo ID.
		// Quando il callback successivo viene invocato, vedrà un ID diverso e uscirà.
		int animId = Interlocked.Increment(ref _pageSelScrollAnimId);
		double startY = PageSelectorScrollViewer.Offset.Y;
		double dist = targetY - startY;
		// Distances under 0.8 pixels are set directly; animating them would be invisible.
		if (Math.Abs(dist) < 0.8)
		{
			PageSelectorScrollViewer.Offset = new Vector(PageSelectorScrollViewer.Offset.X, targetY);
			return;
		}
		var topLevel = TopLevel.GetTopLevel(this);
		if (topLevel == null)
		{
			PageSelectorScrollViewer.Offset = new Vector(PageSelectorScrollViewer.Offset.X, targetY);
			return;
		}
		// Durations below 160 ms are raised to 160.
		double dur = Math.Max(160, durationMs);
		var ease = new Avalonia.Animation.Easings.CubicEaseInOut();
		TimeSpan? firstFrameTs = null;
		void OnFrame(TimeSpan ts)
		{
			// Compare-exchange with equal operands only reads the ID atomically; a newer animation
			// or FermaAnimazioneSelettorePagine has bumped it, so this frame stops without
			// requesting another.
			if (Interlocked.CompareExchange(ref _pageSelScrollAnimId, animId, animId) != animId)
				return;
			// Time is measured from the first frame callback, not from the call, so the ease
			// starts at t=0 even if the first vsync arrives late.
			firstFrameTs ??= ts;
			double elapsedMs = (ts - firstFrameTs.Value).TotalMilliseconds;
			double t = Math.Clamp(elapsedMs / dur, 0.0, 1.0);
			double eased = ease.Ease(t);
			PageSelectorScrollViewer.Offset = new Vector(PageSelectorScrollViewer.Offset.X, startY + dist * eased);
			if (t < 1.0)
				topLevel.RequestAnimationFrame(OnFrame);
		}
		topLevel.RequestAnimationFrame(OnFrame);
	}

	/// <summary>
	/// Lato massimo della pagina nel selettore, scalato dal moltiplicatore di zoom.
	/// </summary>
	private double CalcolaMaxLatoPaginaSelettore() => Math.Round(170 * _pageSelectorZoom);

	private void ApplicaDimensioneInternaCard(PageSelectorCardVisual card, double maxPageSide)
	{
		// Scales the longer raw side to maxPageSide: a 600x800 page with side 170 becomes 128x170.
		double k = maxPageSide / Math.Max(card.RawWidth, card.RawHeight);
		double w = Math.Round(card.RawWidth * k);
		double h = Math.Round(card.RawHeight * k);
		card.PageShadowShell.Width = w;
		card.PageShadowShell.Height = h;
		card.PageClip.Width = w;
		card.PageClip.Height = h;
		card.PageContentHost.Width = w;
		card.PageContentHost.Height = h;
		if (card.PageImage != null)
		{
			card.PageImage.Width = w;
			card.PageImage.Height = h;
		}
	}

	private void RuotaPaginaInPlace(int slotIdx, int deltaDeg)
	{
		if (slotIdx < 0 || slotIdx >= _vociSelettore.Count || slotIdx >= _pageSelectorCards.Count) return;
		var entry = _vociSelettore[slotIdx];
		if (entry.OrigPageIdx < 0) return;

		// Double modulo keeps the angle in 0..359 for negative deltas: 0 + (-90) gives -90 % 360 =
		// -90, +360 = 270, % 360 = 270.
		entry.RotationDeg = (ushort)(((entry.RotationDeg + deltaDeg) % 360 + 360) % 360);
		var card = _pageSelectorCards[slotIdx];
		// At 90 or 270 degrees the page lies sideways, so width and height are swapped for the
		// aspect.
		bool swap = entry.RotationDeg == 90 || entry.RotationDeg == 270;
		card.AspectWidth = swap ? card.RawHeight : card.RawWidth;
		card.AspectHeight = swap ? card.RawWidth : card.RawHeight;
		// VisualAngle accumulates without wrapping, so the transform keeps turning the same way
		// instead of spinning back from 270 to 0.
		card.VisualAngle += deltaDeg;
		if (card.SheetRotateTx != null) card.SheetRotateTx.Angle = card.VisualAngle;
		if (card.RotationBadge != null && card.RotationBadgeText != null)
		{
			card.RotationBadge.IsVisible = entry.RotationDeg != 0;
			card.RotationBadgeText.Text = $"{entry.RotationDeg}°";
		}
	}

	private void AggiornaDimensioniGrigliaSelettoreInPlace()
	{
		if (_pageSelectorCards.Count == 0) return;
		double maxPageSide = CalcolaMaxLatoPaginaSelettore();
		double slotSide = maxPageSide + 12;
		double winW = Bounds.Width > 100 ? Bounds.Width : (double.IsNaN(Width) ? 780 : Width);
		double viewW = PageSelectorScrollViewer.Viewport.Width > 100
			? PageSelectorScrollViewer.Viewport.Width - 42
			: Math.Max(240, winW - 42);
		// Each slot plus a 4-pixel gap; the +4 allows the last slot no trailing gap. With viewW
		// 700 and slotSide 182: floor(704/186) = 3 columns.
		int cols = Math.Max(1, (int)Math.Floor((viewW + 4) / (slotSide + 4)));
		double margin;
		if (cols > 1 && _pageSelectorCards.Count >= cols)
			margin = Math.Clamp(Math.Floor(Math.Max(0, viewW - 2 - cols * slotSide) / (2.0 * cols) * 2.0) / 2.0, 2, 28);
		else
			margin = 5;
		// Vertical gap grows with zoom: zoom 0.75 gives 4, zoom 1.75 gives 10.
		double rowVGap = Math.Round(4 + (_pageSelectorZoom - 0.75) * 6);
		for (int i = 0; i < _pageSelectorCards.Count; i++)
		{
			var c = _pageSelectorCards[i];
			c.ItemPanel.Margin = new Thickness(margin, 3, margin, rowVGap);
			c.SlotContainer.Width = slotSide;
			c.SlotContainer.Height = slotSide;
			ApplicaDimensioneInternaCard(c, maxPageSide);
		}
		// Posted at Render priority so the slider reads Extent and Viewport after the new sizes
		// are laid out.
		Avalonia.Threading.Dispatcher.UIThread.Post(() => AggiornaSliderSelettorePagine(), Avalonia.Threading.DispatcherPriority.Render);
	}
}
