/*
 * Builds a reusable settings window whose scrollable body is rebuilt for one settings page at a
 * time, while a fixed bottom bar keeps its cancel and save buttons. SetPage clears the body, sets
 * the caption and window size, then passes a running vertical cursor by reference through one page
 * builder, which places controls and advances it. Most inputs are controls owned by MainForm; the
 * builders re-parent them into labelled panels and wire buttons to MainForm methods. Closing the
 * window normally hides it, so the same instance and its shared controls persist until the
 * application itself shuts down.
 */
using System.Diagnostics;

namespace Peldevik.DragRacing.Local;

/// <summary>
/// Settings window shown one page at a time; it owns only layout and the bottom bar, and all
/// settings live in MainForm.
/// </summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Horizontal offset added to every direct child of the body after a page is built, so builders
    /// can lay out from x = 0.
    /// </summary>
    private const int LeftInset = 26;
    /// <summary>
    /// Owner of the settings controls and the actions behind every button on each page.
    /// </summary>
    private readonly MainForm _main;
    /// <summary>
    /// Scrollable body that each SetPage call empties and refills.
    /// </summary>
    private readonly Panel _content;
    /// <summary>
    /// Fixed bar docked at the bottom, built once in the constructor and kept across page changes.
    /// </summary>
    private readonly Panel _bottom;

    public SettingsForm(MainForm main)
    {
        _main = main;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(960, 620);
        MinimumSize = new Size(820, 420);
        BackColor = AppTheme.Back;
        ForeColor = AppTheme.Text;
        Cursor = Cursors.Default;
        // Makes the mouse pointer visible each time the window appears.
        Shown += (_, _) => Cursor.Show();
        // Unless MainForm reports that the application is closing, the close is cancelled and the
        // window only hidden, so the instance can be shown again with a new page.
        FormClosing += (_, e) =>
        {
            if (_main.IsClosingApp)
            {
                return;
            }

            e.Cancel = true;
            Hide();
        };

        // The bottom padding and scroll margin leave 24 pixels of empty space below the lowest
        // control when scrolled to the end.
        _content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, AutoScrollMargin = new Size(0, 24), Padding = new Padding(0, 0, 0, 24), TabStop = true };
        _bottom = new Panel { Dock = DockStyle.Bottom, Height = 66 };
        Controls.Add(_content);
        Controls.Add(_bottom);
        // Both panels must exist before the bar is built, because its button positions are
        // computed from the bar's width.
        BuildBottomBar();
    }

    /// <summary>
    /// Rebuilds the body for the requested page; it may be called repeatedly on the same instance,
    /// and each call discards the previous page's top-level controls and labels.
    /// </summary>
    public void SetPage(SettingsPage page)
    {
        // Scroll position is reset before clearing and adding controls, so the absolute y values
        // the builders pass map to the top of the scrollable area rather than to a scrolled
        // offset.
        _content.AutoScrollPosition = Point.Empty;
        _content.AutoScrollMinSize = Size.Empty;
        _content.Controls.Clear();
        // The caption set here is also the text of the page title label added below; unknown pages
        // fall back to a generic caption and get no section content.
        Text = page switch
        {
            SettingsPage.Chronometers => "Chronometres",
            SettingsPage.Printers => "Imprimantes",
            SettingsPage.ChannelMapping => "Mapping canaux",
            SettingsPage.LiveSecretariat => "Live Internet et Secretariat",
            SettingsPage.DisplayPanels => "Panneaux d'affichage",
            _ => "Parametres"
        };

        // The channel-mapping page has no case of its own and takes the default 940 by 760 size.
        Size = page switch
        {
            SettingsPage.Chronometers => new Size(960, 520),
            SettingsPage.Printers => new Size(900, 560),
            SettingsPage.LiveSecretariat => new Size(900, 360),
            SettingsPage.DisplayPanels => new Size(980, 760),
            _ => new Size(940, 760)
        };
        // Running vertical cursor: the title sits at 14, and the page content starts at 64.
        var y = 14;
        _content.Controls.Add(Title(Text, 0, y, 820));
        y += 50;

        switch (page)
        {
            case SettingsPage.Chronometers:
                BuildChronometers(ref y);
                break;
            case SettingsPage.Printers:
                BuildPrinters(ref y);
                break;
            case SettingsPage.ChannelMapping:
                BuildChannelMapping(ref y);
                break;
            case SettingsPage.LiveSecretariat:
                BuildLiveSecretariat(ref y);
                break;
            case SettingsPage.DisplayPanels:
                BuildDisplayPanels(ref y);
                break;
        }

        // Runs after the builder so the inset reaches every control it added; only direct children
        // move, because the contents of labelled panels are positioned relative to their panel.
        ShiftContentRight();
        // The scroll height is the final cursor plus 28, so it tracks whatever the builder added.
        _content.AutoScrollMinSize = new Size(0, y + 28);
        _content.VerticalScroll.SmallChange = 42;
        // A page step is the visible height minus 90, but never less than 120; for example, a
        // 430-pixel client area gives 340, and a 150-pixel one gives 120.
        _content.VerticalScroll.LargeChange = Math.Max(120, _content.ClientSize.Height - 90);
        // Theme and text passes run after the page's controls are in the tree, so the newly built
        // controls are included when the form is passed to them.
        AppTheme.Apply(this);
        UiText.Apply(this);
        // Raises the bar in the z-order again after the body has been refilled.
        _bottom.BringToFront();
    }

    private void ShiftContentRight()
    {
        foreach (Control control in _content.Controls)
        {
            control.Left += LeftInset;
        }
    }

    /// <summary>
    /// The x values given when the buttons are created are overwritten at once; positions are
    /// always recomputed from the bar's width.
    /// </summary>
    private void BuildBottomBar()
    {
        _bottom.BackColor = AppTheme.Panel;
        var cancel = Button("Annuler", 0, 14, 116);
        var save = Button("Sauvegarder", 128, 14, 134);
        cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        save.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // Save ends 14 pixels from the right edge and Cancel ends 18 pixels before Save; at a
        // width of 944, Cancel sits at 662 and Save at 796.
        cancel.Location = new Point(_bottom.Width - 282, 14);
        save.Location = new Point(_bottom.Width - 148, 14);
        // The same offsets are applied again on every resize so the pair stays right-aligned.
        _bottom.Resize += (_, _) =>
        {
            cancel.Location = new Point(_bottom.Width - 282, 14);
            save.Location = new Point(_bottom.Width - 148, 14);
        };
        // Cancel only hides the window; nothing here restores earlier values in the shared
        // controls.
        cancel.Click += (_, _) => Hide();
        // Passing false keeps the window open after the confirmation message.
        save.Click += (_, _) => SaveAndClose(false);
        _bottom.Controls.Add(cancel);
        _bottom.Controls.Add(save);
    }

    /// <summary>
    /// Saves through MainForm and then confirms with a message box; the window is hidden only when
    /// close is true.
    /// </summary>
    private void SaveAndClose(bool close)
    {
        _main.SaveEventNow();
        MessageBox.Show(this, "Parametres sauvegardes.", "Parametres", MessageBoxButtons.OK, MessageBoxIcon.Information);
        if (close)
        {
            Hide();
        }
    }

    private void BuildChronometers(ref int y)
    {
        // These captions are written onto MainForm's checkboxes each time this page is built.
        _main.TimyEnabled.Text = "ALGE Timy Nr. 1 USB/COM";
        _main.Timy2Enabled.Text = "ALGE Timy Nr. 2 USB/COM";
        _main.DisplayEnabled.Text = "Panneau THCOM08 (TAG Heuer)";

        _content.Controls.Add(Section("Chronometres ALGE Timy", 0, y, 500));
        y += 38;
        // The checkboxes are offset 8 pixels down so they line up with the input row of the
        // labelled port fields beside them, whose input sits 36 pixels below the panel top.
        AddCheck(_main.TimyEnabled, 0, y + 8, 300);
        AddCheck(_main.Timy2Enabled, 0, y + 58, 300);
        _content.Controls.Add(Labeled("Port Timy 1", _main.TimyPort, 340, y, 170, false));
        _content.Controls.Add(Labeled("Port Timy 2", _main.Timy2Port, 340, y + 50, 170, false));
        var search = Button("Search for Timy", 530, y + 6, 150);
        var testTimy1 = Button("Test Timy 1", 686, y + 6, 122);
        var testTimy2 = Button("Test Timy 2", 816, y + 6, 122);
        var installDriver = Button("Installer driver ALGE USB", 530, y + 56, 210);
        search.Click += (_, _) => _main.OpenTimySearch(this);
        installDriver.Click += (_, _) => _main.InstallAlgeUsbDriver();
        // Each trace filter accepts an event only when its timer number matches and its source
        // contains "Timy", ignoring case.
        testTimy1.Click += (_, _) => _main.OpenTimingTrace(this, "Test Timy 1", (source, timerNo) => timerNo == 1 && source.Contains("Timy", StringComparison.OrdinalIgnoreCase));
        testTimy2.Click += (_, _) => _main.OpenTimingTrace(this, "Test Timy 2", (source, timerNo) => timerNo == 2 && source.Contains("Timy", StringComparison.OrdinalIgnoreCase));
        _content.Controls.AddRange([search, testTimy1, testTimy2, installDriver]);
        y += 128;

        _content.Controls.Add(Section("MT1", 0, y, 500));
        y += 38;
        AddCheck(_main.Mt1TcpEnabled, 0, y + 8, 300);
        AddCheck(_main.Mt1ComEnabled, 0, y + 48, 300);
        _content.Controls.Add(Labeled("Port MT1 COM", _main.Mt1Port, 340, y + 20, 170, false));
        var mt1Link = Link("Time.NET Connector", "https://alge-timing.com/alge/download/software/MT1TimeNetConnectorSetup.exe", 530, y + 6, 180);
        var testMt1 = Button("Test MT1", 530, y + 42, 132);
        // This filter ignores the timer number and matches on the source text alone.
        testMt1.Click += (_, _) => _main.OpenTimingTrace(this, "Test MT1", (source, _) => source.Contains("MT1", StringComparison.OrdinalIgnoreCase));
        _content.Controls.Add(mt1Link);
        _content.Controls.Add(testMt1);
        y += 112;

        _content.Controls.Add(Section("Connexion", 0, y, 500));
        y += 38;
        var refreshPorts = Button("Actualiser ports", 0, y, 150);
        var connect = Button("Connecter", 164, y, 130);
        var disconnect = Button("Deconnecter", 308, y, 144);
        refreshPorts.Click += (_, _) => _main.RefreshPorts();
        // An async lambda, so the UI thread is not blocked while MainForm connects.
        connect.Click += async (_, _) => await _main.ConnectEnabledAsync();
        disconnect.Click += (_, _) => _main.DisconnectAll();
        _content.Controls.AddRange([refreshPorts, connect, disconnect]);
        y += 72;
    }

    private void BuildPrinters(ref int y)
    {
        _content.Controls.Add(Section("Imprimantes tickets IP ESC/POS 80 mm", 0, y, 430));
        y += 38;
        // The IP and port fields for each lane share one row, with lane 2 starting at x = 392.
        _content.Controls.Add(Labeled("Lane 1 IP", _main.TicketPrinterLane1Ip, 0, y, 250, false));
        _content.Controls.Add(Labeled("Port", _main.TicketPrinterLane1Port, 268, y, 90, false));
        _content.Controls.Add(Labeled("Lane 2 IP", _main.TicketPrinterLane2Ip, 392, y, 250, false));
        _content.Controls.Add(Labeled("Port", _main.TicketPrinterLane2Port, 660, y, 90, false));
        // The test buttons sit 78 pixels below the row, just under the 74-pixel labelled panels.
        var testLane1 = Button("Test L1", 0, y + 78, 250);
        var testLane2 = Button("Test L2", 392, y + 78, 250);
        testLane1.Click += (_, _) => _main.TestTicketPrinter(1);
        testLane2.Click += (_, _) => _main.TestTicketPrinter(2);
        _content.Controls.Add(testLane1);
        _content.Controls.Add(testLane2);
        y += 136;

        _content.Controls.Add(Section("Sortie Timy", 0, y, 260));
        y += 38;
        AddCheck(_main.SendResultsToTimy, 0, y + 8, 520);
        _content.Controls.Add(new Label { Text = "Quand cette option est active, RUN VALID renvoie le resume du run vers les Timy connectes.", Location = new Point(0, y + 44), Size = new Size(840, 26), ForeColor = AppTheme.Muted });
        y += 94;
        AddCheck(_main.CombineLaneTickets, 0, y + 4, 430);
        // The panel starts 28 pixels above the cursor, so its input, at y + 8, lines up with the
        // checkbox at y + 4.
        _content.Controls.Add(Labeled("Nombre de copies", _main.CombinedTicketCopies, 470, y - 28, 160, false));
        _content.Controls.Add(new Label { Text = "Imprime les deux lanes cote a cote sur l'imprimante Lane 1 (ou Lane 2 si elle seule est configuree).", Location = new Point(0, y + 42), Size = new Size(840, 26), ForeColor = AppTheme.Muted });
        y += 88;
    }

    private void BuildChannelMapping(ref int y)
    {
        _content.Controls.Add(Section("Mode distance", 0, y, 210));
        _content.Controls.Add(Labeled("Mode", _main.TrackMode, 240, y - 4, 340, false));
        y += 72;

        _content.Controls.Add(Section("Canaux", 0, y, 500));
        y += 38;
        // The start-channel selector is drawn highlighted, as are all the lane selectors below.
        _content.Controls.Add(Labeled("DEPART VERT", _main.ChannelSelectors["green"], 0, y, 320, true));
        var applyDefault = Button("Defaut Start/Finish", 346, y + 36, 190);
        var saveChannels = Button("Sauvegarder canaux", 552, y + 36, 200);
        applyDefault.Click += (_, _) => _main.ApplySimpleStartFinishChannels(true);
        saveChannels.Click += (_, _) => _main.SaveCurrentChannelsAsDefault();
        _content.Controls.Add(applyDefault);
        _content.Controls.Add(saveChannels);
        y += 94;

        _content.Controls.Add(LaneTitle("LANE 1", 0, y));
        _content.Controls.Add(LaneTitle("LANE 2", 430, y));
        // Each tuple gives a row caption and the two keys that look up that row's lane 1 and lane
        // 2 selectors.
        y += 34;
        (string label, string lane1, string lane2)[] rows =
        [
            ("RT", "reaction1", "reaction2"),
            ("60 ft", "sixty1", "sixty2"),
            ("330 ft", "threeThirty1", "threeThirty2"),
            ("ET 1/8", "eighth1", "eighth2"),
            ("1000 ft", "thousand1", "thousand2"),
            ("Vitesse", "speed1", "speed2"),
            ("Arrivee", "finish1", "finish2")
        ];
        // Row i is placed 78 pixels below row i minus 1, with lane 2 at x = 430.
        for (var i = 0; i < rows.Length; i++)
        {
            _content.Controls.Add(Labeled(rows[i].label, _main.ChannelSelectors[rows[i].lane1], 0, y + i * 78, 320, true));
            _content.Controls.Add(Labeled(rows[i].label, _main.ChannelSelectors[rows[i].lane2], 430, y + i * 78, 320, true));
        }
        // Seven rows advance the cursor by 7 × 78 + 38 = 584 pixels.
        y += rows.Length * 78 + 38;

        _content.Controls.Add(Section("Vitesse", 0, y, 500));
        y += 38;
        _content.Controls.Add(Labeled("Distance cellules", _main.SpeedDistance, 0, y, 160, false));
        _content.Controls.Add(Labeled("Unite distance", _main.SpeedDistanceUnit, 184, y, 150, false));
        _content.Controls.Add(Labeled("Affichage vitesse", _main.SpeedUnit, 368, y, 150, false));
        y += 90;
    }

    private void BuildLiveSecretariat(ref int y)
    {
        _content.Controls.Add(Section("Live timing / multiposte", 0, y, 360));
        y += 38;
        AddCheck(_main.LivePublishingEnabled, 0, y + 8, 360);
        _content.Controls.Add(Labeled("Slug client", _main.LiveSlug, 0, y + 48, 240, false));
        _content.Controls.Add(Labeled("Token", _main.LiveToken, 260, y + 48, 420, false));
        y += 138;

        // Text and enabled state are read from MainForm only when the page is built, so a newly
        // entered slug or token is reflected the next time SetPage rebuilds this page.
        var secretariatLink = new LinkLabel
        {
            Location = new Point(0, y),
            Size = new Size(960, 34),
            LinkColor = AppTheme.Accent,
            ActiveLinkColor = Color.White,
            VisitedLinkColor = AppTheme.Accent,
            DisabledLinkColor = AppTheme.Muted,
            ForeColor = AppTheme.Accent,
            Text = _main.HasSecretariatAccessFields()
                ? $"Ouvrir le secretariat: {_main.SecretariatUrlForSettings()}"
                : "Renseignez le slug et le token pour ouvrir le secretariat.",
            Enabled = _main.HasSecretariatAccessFields()
        };
        // The enabled check guards the handler so the access view opens only when the access
        // fields were filled in at build time.
        secretariatLink.LinkClicked += (_, _) =>
        {
            if (secretariatLink.Enabled)
            {
                _main.ShowSecretariatAccess();
            }
        };
        _content.Controls.Add(secretariatLink);
        y += 62;
    }

    private void BuildDisplayPanels(ref int y)
    {
        // This caption is set here as well as on the chronometer page, so it is correct whichever
        // page is built first.
        _main.DisplayEnabled.Text = "Panneau THCOM08 (TAG Heuer)";
        _content.Controls.Add(Section("Panneau d'affichage TAG HEUER THCOM08", 0, y, 560));
        y += 38;
        AddCheck(_main.DisplayEnabled, 0, y + 8, 300);
        _content.Controls.Add(Labeled("Port panneau", _main.DisplayPort, 340, y, 170, false));
        var open = Button("Ouvrir panneau", 530, y + 36, 150);
        var close = Button("Fermer panneau", 694, y + 36, 150);
        var testLines = Button("TEST LIGNES", 530, y + 76, 150);
        var stopTest = Button("STOP TEST", 694, y + 76, 150);
        open.Click += (_, _) => _main.OpenDisplayPanel();
        close.Click += (_, _) => _main.CloseDisplayPanel();
        testLines.Click += (_, _) => _main.StartDisplayPanelTest();
        stopTest.Click += (_, _) => _main.StopDisplayPanelTest();
        _content.Controls.Add(open);
        _content.Controls.Add(close);
        _content.Controls.Add(testLines);
        _content.Controls.Add(stopTest);
        y += 142;

        _content.Controls.Add(new Label
        {
            Text = "9600 bauds, 8N1. Trame: STX + ligne + luminosite + 8 caracteres + LF.",
            Location = new Point(0, y),
            Size = new Size(900, 24),
            ForeColor = AppTheme.Muted
        });
        y += 32;

        // The grid is bound to MainForm's display line list with AutoGenerateColumns off, so only
        // the three columns declared below appear; row adding and deleting are disabled.
        var grid = new DataGridView
        {
            Location = new Point(0, y),
            Size = new Size(900, 286),
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            DataSource = _main.DisplayLines
        };
        // The line number is shown read-only; the DataPropertyName values bind each column to the
        // properties named Line, Source and Alignment on the bound items.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Ligne",
            DataPropertyName = "Line",
            Width = 70,
            ReadOnly = true
        });
        // Combo cells draw their choices from the static option lists on MainForm.
        grid.Columns.Add(new DataGridViewComboBoxColumn
        {
            HeaderText = "Information affichee",
            DataPropertyName = "Source",
            DataSource = MainForm.DisplaySourceOptions,
            Width = 610
        });
        grid.Columns.Add(new DataGridViewComboBoxColumn
        {
            HeaderText = "Alignement",
            DataPropertyName = "Alignment",
            DataSource = MainForm.DisplayAlignmentOptions,
            Width = 160
        });
        _content.Controls.Add(grid);
        y += 320;

        _content.Controls.Add(Section("Logo", 0, y, 500));
        y += 38;
        var chooseLogo = Button("Changer affichage", 0, y, 160);
        var defaultLogo = Button("Affichage par defaut", 176, y, 170);
        chooseLogo.Click += (_, _) => _main.ChooseDisplayLogo();
        defaultLogo.Click += (_, _) => _main.ResetDefaultDisplayLogo();
        _content.Controls.Add(chooseLogo);
        _content.Controls.Add(defaultLogo);
        y += 74;

        _content.Controls.Add(Section("Theme interface", 0, y, 500));
        y += 38;
        _content.Controls.Add(Labeled("Mode", _main.ThemeMode, 0, y, 220, false));
        // MainForm's theme buttons are repositioned and re-parented into this page on every build.
        _main.ThemeBackButton.Location = new Point(252, y + 36);
        _main.ThemeBackButton.Size = new Size(122, 34);
        _main.ThemeTextButton.Location = new Point(388, y + 36);
        _main.ThemeTextButton.Size = new Size(122, 34);
        _content.Controls.Add(_main.ThemeBackButton);
        _content.Controls.Add(_main.ThemeTextButton);
        y += 96;
    }

    /// <summary>
    /// Places a checkbox owned by MainForm at a given position with a fixed height of 28 and adds
    /// it to the body.
    /// </summary>
    private void AddCheck(CheckBox checkBox, int x, int y, int w)
    {
        checkBox.Location = new Point(x, y);
        checkBox.Size = new Size(w, 28);
        _content.Controls.Add(checkBox);
    }

    /// <summary>
    /// Page title label; SetPage uses it with a width of 820.
    /// </summary>
    private static Label Title(string text, int x, int y, int w = 500) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, 34),
        Font = new Font("Segoe UI", 16f, FontStyle.Bold),
        ForeColor = AppTheme.Text
    };

    /// <summary>
    /// Yellow bold heading with a height of 30; builders advance the cursor by 38 after each
    /// heading.
    /// </summary>
    private static Label Section(string text, int x, int y, int w = 500) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, 30),
        Font = new Font("Segoe UI", 13f, FontStyle.Bold),
        ForeColor = Color.FromArgb(255, 220, 40)
    };

    private static Label LaneTitle(string text, int x, int y) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(280, 28),
        Font = new Font("Segoe UI", 12f, FontStyle.Bold),
        ForeColor = Color.FromArgb(255, 220, 40)
    };

    /// <summary>
    /// Wraps a control in a 74-pixel-high panel, with the caption at the top and the control at y =
    /// 36 with a height of 30, both the full panel width. The passed control is moved into the new
    /// panel, and its position, size and cursor are overwritten. With highlight, the caption is
    /// bold yellow and the control's text turns yellow as well.
    /// </summary>
    private static Control Labeled(string text, Control control, int x, int y, int w, bool highlight = false)
    {
        var panel = new Panel { Location = new Point(x, y), Size = new Size(w, 74), BackColor = AppTheme.Panel };
        panel.Controls.Add(new Label
        {
            Text = text,
            Location = new Point(0, 4),
            Size = new Size(w, 26),
            ForeColor = highlight ? Color.FromArgb(255, 220, 40) : AppTheme.Text,
            BackColor = AppTheme.Panel,
            Font = new Font("Segoe UI", highlight ? 9.5f : 9f, highlight ? FontStyle.Bold : FontStyle.Regular)
        });
        control.Location = new Point(0, 36);
        control.Size = new Size(w, 30);
        if (highlight)
        {
            control.ForeColor = Color.FromArgb(255, 220, 40);
        }
        control.Cursor = Cursors.Default;
        panel.Controls.Add(control);
        return panel;
    }

    /// <summary>
    /// Standard 34-pixel-high button used throughout the pages.
    /// </summary>
    private static Button Button(string text, int x, int y, int w) => new()
    {
        Text = text,
        Location = new Point(x, y),
        Size = new Size(w, 34),
        Cursor = Cursors.Default
    };

    private static LinkLabel Link(string text, string url, int x, int y, int w)
    {
        var label = new LinkLabel
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(w, 24),
            LinkColor = AppTheme.Accent,
            ActiveLinkColor = Color.White,
            VisitedLinkColor = AppTheme.Accent,
            BackColor = AppTheme.Panel,
            Cursor = Cursors.Hand
        };
        // The whole text is one link whose data is the target address.
        label.Links.Add(0, text.Length, url);
        label.LinkClicked += (_, e) =>
        {
            if (e.Link?.LinkData is string u)
            {
                // UseShellExecute hands the address to the operating system, so it opens in the
                // default handler rather than being started as an executable.
                Process.Start(new ProcessStartInfo(u) { UseShellExecute = true });
            }
        };
        return label;
    }

}
