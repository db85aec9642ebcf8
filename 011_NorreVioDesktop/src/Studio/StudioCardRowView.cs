/*
 * Rebuilds its grid of profile cards from scratch whenever the data context changes, spreading the
 * row's cards across the owner's column count.
 */
namespace NorreVio.Desktop.Studio;

using System.Windows;
using System.Windows.Controls;

public sealed class StudioCardRowView : Grid
{
    public StudioCardRowView()
    {
        Margin = new(2, 5, 2, 7);
        DataContextChanged += (_, _) => Bind();
    }

    private void Bind()
    {
        Children.Clear();
        ColumnDefinitions.Clear();
        if (DataContext is not StudioCardRow row) return;
        for (var index = 0; index < row.Owner.Columns; index++)
        {
            // Cards sit in even columns 0, 2, 4 and so on, with 12-pixel gutters between them.
            // Three columns give five definitions. Slots without a card keep their star column, so
            // short rows stay aligned with full ones.
            if (index > 0) ColumnDefinitions.Add(new() { Width = new(12) });
            ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            if (index >= row.Cards.Count) continue;
            var card = new ProfileCardView(row.Owner) { DataContext = row.Cards[index] };
            card.ApplyMetrics();
            SetColumn(card, index * 2);
            Children.Add(card);
        }
    }
}
