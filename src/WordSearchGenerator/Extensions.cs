/*
 * Builds the printable flow-document content for one word-search puzzle, as extension methods on a
 * Section. A caller clears a Section and then adds, in order, a header with Name and Date blanks
 * and the title, the letter grid with a caption, the sorted word list, and a footer with a
 * creation stamp and the address in _url. The grid and the word list share one font size, which
 * GetFontSize picks from the grid width. The caption spells out the direction bitfield through
 * GetDirectionString. No state is kept between calls except the constant address.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Printing;
using System.Security.Permissions;

namespace WordSearchGenerator
{
    public static class Extensions
    {
        /// <summary>
        /// Printed in the right-hand cell of every footer that AddPageFooter builds.
        /// </summary>
        static string _url = "http://puzzles.example/WordSearch.htm";

        internal static void AddPageHeader(this Section header, string title)
        {
            // to lay this out, I use a table. Two cells. one lines up on the left margin, the other on the right margin.
            // The "Name" and "Date" labels go into the cells, respectively, in regular font.
            // The title goes on the paragraph below, Century Gothic, Bold, larger font.


            Table letterhead = new Table();
            // With no cell spacing and with zero cell padding (set below), the Name blank starts
            // exactly on the left margin and the Date blank ends exactly on the right margin.
            letterhead.CellSpacing = 0.0;

            letterhead.Columns.Add(new TableColumn()); // name
            letterhead.Columns.Add(new TableColumn()); // date

            letterhead.RowGroups.Add(new TableRowGroup());
            letterhead.RowGroups[0].Rows.Add(new TableRow());

            TableRow currentRow = letterhead.RowGroups[0].Rows[0];
            // Font size and family set on the row are inherited by both cells' paragraphs, so the
            // cells don't set them again.
            currentRow.FontSize = 14;
            currentRow.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");

            Paragraph p = new Paragraph(new Run("Name ____________________________"));
            p.TextAlignment = System.Windows.TextAlignment.Left;
            TableCell currentCell = new TableCell(p);
            currentCell.Padding = new Thickness(0.0);
            currentRow.Cells.Add(currentCell);

            p = new Paragraph(new Run("Date __________________________________"));
            p.TextAlignment = System.Windows.TextAlignment.Right;
            currentCell = new TableCell(p);
            currentCell.Padding = new Thickness(0.0);
            currentRow.Cells.Add(currentCell);

            header.Blocks.Add(letterhead);


            p = new Paragraph();
            p.TextAlignment = System.Windows.TextAlignment.Center;
            p.FontSize = 24;
            p.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
            // Puts 32 units above the title to separate it from the Name/Date line, and 20 below
            // it before the grid.
            p.Margin = new Thickness(0.0, 32.0, 0.0, 20.0);
            Bold b = new Bold(new Run(title));
            p.Inlines.Add(b);
            header.Blocks.Add(p);
        }



        /// <summary>
        /// Appends a one-row, two-cell table: the left cell holds the creation stamp and the right
        /// cell the address in _url. Only the section passed in is changed.
        /// </summary>
        internal static void AddPageFooter(this Section footer, string title)
        {
            // The stamp uses the local clock at render time: full weekday name, abbreviated month,
            // day and four-digit year. Re-rendering the same puzzle later therefore changes it.
            string timestamp = String.Format("created {0}", System.DateTime.Now.ToString("dddd, MMM d, yyyy"));

            Table footerTable = new Table();
            footerTable.CellSpacing = 0.0;

            footerTable.Columns.Add(new TableColumn()); // timestamp
            footerTable.Columns.Add(new TableColumn()); // url

            footerTable.RowGroups.Add(new TableRowGroup());
            footerTable.RowGroups[0].Rows.Add(new TableRow());

            TableRow currentRow = footerTable.RowGroups[0].Rows[0];
            currentRow.FontSize = 12;
            currentRow.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");

            Paragraph p = new Paragraph(new Run(timestamp));
            p.TextAlignment = System.Windows.TextAlignment.Left;
            TableCell currentCell = new TableCell(p);
            currentCell.Padding = new Thickness(0.0);
            currentRow.Cells.Add(currentCell);

            p = new Paragraph(new Run(_url));
            p.TextAlignment = System.Windows.TextAlignment.Right;
            currentCell = new TableCell(p);
            currentCell.Padding = new Thickness(0.0);
            currentRow.Cells.Add(currentCell);

            footer.Blocks.Add(footerTable);
        }


        /// <summary>
        /// Wider grids get smaller letters so the grid fits across the page. For example, a width
        /// of 20 fails the first three tests and matches the fourth, giving 24; anything over 42
        /// falls through to 14. Height is not consulted.
        /// </summary>
        internal static int GetFontSize(WordSearchPuzzle puzzle)
        {
            // pick a font size based on the width of the grid.
            if (puzzle.Width <= 14) return 32;
            else if (puzzle.Width <= 16) return 28;
            else if (puzzle.Width <= 18) return 26;
            else if (puzzle.Width <= 24) return 24;
            else if (puzzle.Width <= 30) return 22;
            else if (puzzle.Width <= 34) return 20;
            else if (puzzle.Width <= 42) return 18;
            return 14;
        }


        /// <summary>
        /// Appends the letter grid, one table cell per letter, placed inside a three-column wrapper
        /// table with a caption under the grid.
        /// </summary>
        internal static void AddTableForPuzzle(this Section s, WordSearchPuzzle puzzle)
        {
            int fontsize = GetFontSize(puzzle);

            Table t = new Table();
            t.CellSpacing = 0.0;
            t.FontStretch = FontStretches.Normal;
            t.TextAlignment = TextAlignment.Center;
            t.BorderThickness = new Thickness(2.0);
            t.BorderBrush = Brushes.DarkRed;
            t.Name = "TheTable";
            t.Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 4.0);

            int i, j;
            // One auto-width column per letter column, so each column is only as wide as its
            // widest letter.
            for (i = 0; i < puzzle.Width; i++)
            {
                TableColumn c = new TableColumn();
                c.Width = System.Windows.GridLength.Auto;
                t.Columns.Add(c);
            }

            t.RowGroups.Add(new TableRowGroup());

            for (i = 0; i < puzzle.Height; i++)
            {
                t.RowGroups[0].Rows.Add(new TableRow());

                TableRow currentRow = t.RowGroups[0].Rows[i];
                currentRow.FontSize = fontsize;
                currentRow.FontWeight = System.Windows.FontWeights.Normal;
                currentRow.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");

                for (j = 0; j < puzzle.Width; j++)
                {
                    // stringRep holds the grid row by row, so the letter at row i, column j sits
                    // at i * Width + j. On a 15-wide grid, row 2, column 3 is index 33.
                    string ch = new string(puzzle.stringRep[i * puzzle.Width + j], 1);
                    Paragraph cellContents = new Paragraph(new Run(ch));

                    TableCell letterCell = new TableCell(cellContents);
                    currentRow.Cells.Add(letterCell);
                }
            }


            // The grid goes into the middle cell of an outer table, so it can be positioned
            // horizontally instead of stretching across the page.
            Table wrapperTable = new Table();
            wrapperTable.CellSpacing = 0.0;
            wrapperTable.FontStretch = FontStretches.Normal;
            wrapperTable.TextAlignment = TextAlignment.Center;

            // add 3 columns to the outer table:

            TableColumn c1 = new TableColumn();
            // The middle column is auto-sized to the grid, and the two star columns split the
            // leftover width 2 to 1. More space is left on the left, so the grid sits right of
            // centre.
            c1.Width = new System.Windows.GridLength(2.0, System.Windows.GridUnitType.Star);
            wrapperTable.Columns.Add(c1);

            TableColumn c2 = new TableColumn();
            c2.Width = System.Windows.GridLength.Auto;
            wrapperTable.Columns.Add(c2);

            TableColumn c3 = new TableColumn();
            c3.Width = new System.Windows.GridLength(1.0, System.Windows.GridUnitType.Star);
            wrapperTable.Columns.Add(c3);

            wrapperTable.RowGroups.Add(new TableRowGroup());
            wrapperTable.RowGroups[0].Rows.Add(new TableRow());

            TableRow wrapperRow = wrapperTable.RowGroups[0].Rows[0];

            Paragraph p0 = new Paragraph(new Run(" "));
            TableCell currentCell0 = new TableCell(p0);
            wrapperRow.Cells.Add(currentCell0);


            TableCell currentCell = new TableCell();
            currentCell.Blocks.Add(t);

            Paragraph p = new Paragraph();
            p.TextAlignment = TextAlignment.Right;
            p.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
            p.FontSize = 12;
            p.Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 4.0);

            // The caption reads width x height, then the direction set, then the seed. A 15 by 12
            // grid with only N and E allowed and seed 7 gives "15x12 {N E} 7".
            Run r = new Run(String.Format("{0}x{1} {2} {3}",
                                                puzzle.Width, puzzle.Height,
                                                GetDirectionString(puzzle.Directions),
                                                puzzle.Seed));
            p.Inlines.Add(r);
            currentCell.Blocks.Add(p);

            wrapperRow.Cells.Add(currentCell);


            Paragraph p2 = new Paragraph(new Run(" "));
            TableCell currentCell2 = new TableCell(p2);
            wrapperRow.Cells.Add(currentCell2);

            s.Blocks.Add(wrapperTable);
        }


        /// <summary>
        /// Turns the direction mask into a readable list in the fixed order NW, N, NE, W, E, SW, S,
        /// SE, for bit values 1 through 128. Bits above 128 are not tested.
        /// </summary>
        internal static string GetDirectionString(uint bitfield)
        {
            string s = "{";
            if ((bitfield & 1) > 0) s += "NW ";
            if ((bitfield & 2) > 0) s += "N ";
            if ((bitfield & 4) > 0) s += "NE ";
            if ((bitfield & 8) > 0) s += "W ";
            if ((bitfield & 16) > 0) s += "E ";
            if ((bitfield & 32) > 0) s += "SW ";
            if ((bitfield & 64) > 0) s += "S ";
            if ((bitfield & 128) > 0) s += "SE ";

            // An empty array passed to TrimEnd trims white space, which removes the trailing space
            // after the last name. Mask 3 gives "{NW N}", and mask 0 gives "{}".
            return s.TrimEnd(new char[] { }) + "}";
        }


        /// <summary>
        /// Appends a bordered section with a "Words to Find:" heading and the words laid out in a
        /// four-column table.
        /// </summary>
        internal static void AddWordListForPuzzle(this Section s, WordSearchPuzzle puzzle)
        {
            int fontsize = GetFontSize(puzzle);

            Section wlsection = new Section();
            wlsection.Margin = new Thickness(0.0, 32.0, 0.0, 0.0);
            wlsection.BorderBrush = Brushes.BurlyWood;
            wlsection.BorderThickness = new Thickness(2.0);
            wlsection.Padding = new Thickness(8.0);

            Paragraph p = new Paragraph();
            wlsection.Blocks.Add(p);

            p.TextAlignment = TextAlignment.Left;
            p.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
            Bold b = new Bold(new Run("Words to Find:"));
            b.FontSize = fontsize;
            p.Inlines.Add(b);

            Table wlTable = new Table();
            wlsection.Blocks.Add(wlTable);
            wlTable.CellSpacing = 0.0;

            for (int i = 0; i < 4; i++)
                wlTable.Columns.Add(new TableColumn());

            wlTable.RowGroups.Add(new TableRowGroup());

            // Array.Sort reorders the array in place using the default string comparer, so the
            // list reads alphabetically.
            Array.Sort(puzzle.Words);
            // divisor is the row count: the number of words divided by 4, rounded up. Ten words
            // give 3 rows and four words give 1. With no words the loop never runs, so a zero
            // divisor is never divided by.
            int divisor = (puzzle.Words.Length + 3) / 4;

            for (int i = 0; i < puzzle.Words.Length; i++)
            {
                // Words fill the table column by column: i / divisor is the column and i % divisor
                // the row, so rows are only created while filling the first column. With 10 words
                // and 3 rows, words 0–2 go down column one, 3–5 down column two, 6–8 down column
                // three, and word 9 sits alone in column four's first row.
                if (i / divisor == 0)
                    wlTable.RowGroups[0].Rows.Add(new TableRow());

                TableRow wlRow = wlTable.RowGroups[0].Rows[i % divisor];
                // Row font settings are applied once, when the row is created during the first
                // column; cells added later in other columns inherit them.
                if (i / divisor == 0)
                {
                    wlRow.FontSize = fontsize;
                    wlRow.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                }

                p = new Paragraph(new Run(puzzle.Words[i]));
                p.TextAlignment = TextAlignment.Left;
                // A fixed line height keeps row spacing the same whatever font size was picked.
                p.LineHeight = 22;
                TableCell wlCell = new TableCell(p);
                wlCell.Padding = new Thickness(0.0);
                wlRow.Cells.Add(wlCell);
            }

            s.Blocks.Add(wlsection);
        }
    }
}
