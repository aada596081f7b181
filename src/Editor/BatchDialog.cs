/*
 * Gathers the settings for a batch conversion and runs it off the UI thread. The constructor
 * builds every control and wires their events to Refresh, which re-derives the button text, status
 * line and control states from the current mode and source list. AddPaths and Add fill the source
 * list from drag-and-drop, file dialogs or folders, skipping duplicates. Build packs the options
 * and files into Batch.Run on a worker task, sends progress back through BeginInvoke, then logs
 * and totals the result lines; _cts marks a running build so a second click cancels it.
 */
using Lorledor.Ico.Formats;
using Lorledor.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lorledor.Ico.Editor;

//  The batch-creation dialog: pick a mode, add files or folders, choose options,
//  then build. The actual conversion lives in Batch (no UI); this form only gathers
//  options and runs it on a worker thread.
internal sealed class BatchDialog : StratumForm
{
  /// <summary>
  /// The mode radio items come from this array in the same order, so the group's SelectedIndex is
  /// used directly as an index into it.
  /// </summary>
  private static readonly BatchMode[] Modes = Enum.GetValues<BatchMode>();

  private readonly StratumRadioGroup _modes;
  private readonly StratumList _sources, _log;
  private readonly StratumCheck _saveNextTo, _openAfter;
  private readonly StratumTextBox _outFolder;
  private readonly StratumRadioGroup _layout;      //  pictures → icons only
  private readonly StratumButton _build, _browse;
  private readonly StratumProgressBar _bar;
  private readonly StratumLabel _status;
  /// <summary>
  /// Not null only while a build is running; Build uses this to decide whether a click starts a
  /// build or cancels one.
  /// </summary>
  private CancellationTokenSource? _cts;

  public BatchDialog()
  {
    Text = Localisation.Get("ext.batch.title");
    ClientSize = new Size( 760, 664 );
    StartPosition = FormStartPosition.CenterParent;
    MinimizeBox = false;
    ShowInTaskbar = false;

    Label( Localisation.Get("ext.batch.mode"), 14, 12, bold: true );
    _modes = new StratumRadioGroup { Location = new Point( 14, 32 ), Size = new Size( 730, 134 ), Columns = 1 };
    _modes.SetItems( Modes.Select( Batch.Describe ).ToArray() );
    _modes.SelectedIndex = 0;
    _modes.SelectedIndexChanged += (_, _) => Refresh();
    Controls.Add( _modes );

    Label( Localisation.Get("ext.batch.files"), 14, 176, bold: true );
    _sources = new StratumList { Location = new Point( 14, 196 ), Size = new Size( 560, 170 ) };
    _sources.AllowDrop = true;
    // The copy effect is set only when file paths are being dragged, so other drag data cannot be
    // dropped on the list.
    _sources.DragEnter += (_, e) => { if (e.Data?.GetDataPresent( DataFormats.FileDrop ) == true) e.Effect = DragDropEffects.Copy; };
    _sources.DragDrop += (_, e) => { if (e.Data?.GetData( DataFormats.FileDrop ) is string[] p) AddPaths( p ); };
    Controls.Add( _sources );
    Button( Localisation.Get("ext.batch.addfiles"), 196, () => AddFiles() );
    Button( Localisation.Get("ext.batch.addfolder"), 228, () =>
    {
      using var dlg = new FolderBrowserDialog { Description = Localisation.Get("ext.batch.addfolder") };
      if (dlg.ShowDialog( this ) == DialogResult.OK) AddPaths( [dlg.SelectedPath] );
    } );
    Button( Localisation.Get("ext.batch.remove"), 260, () =>
    {
      if (_sources.SelectedItem is object it) _sources.Items.Remove( it );
      Refresh();
    } );
    Button( Localisation.Get("ext.clear"), 292, () =>
    {
      _sources.Items.Clear();
      Refresh();
    } );

    Label( Localisation.Get("ext.batch.options"), 14, 374, bold: true );
    _saveNextTo = new StratumCheck { Text = Localisation.Get("ext.batch.savenextto"), Location = new Point( 14, 394 ), Size = new Size( 160, 22 ), Checked = true };
    _outFolder = new StratumTextBox { Location = new Point( 180, 394 ), Width = 400 };
    _browse = new StratumButton { Text = Localisation.Get("ext.browse"), Location = new Point( 584, 393 ), Size = new Size( 90, 24 ) };
    _browse.Click += (_, _) =>
    {
      using var dlg = new FolderBrowserDialog();
      if (dlg.ShowDialog( this ) == DialogResult.OK) _outFolder.Text = dlg.SelectedPath;
    };
    _saveNextTo.CheckedChanged += (_, _) => Refresh();
    Controls.AddRange( [_saveNextTo, _outFolder, _browse] );

    // Sits at the same location as _openAfter; Refresh makes at most one of them visible,
    // depending on the mode.
    _layout = new StratumRadioGroup { Location = new Point( 14, 424 ), Size = new Size( 560, 24 ), Columns = 2 };
    _layout.SetItems( [Localisation.Get("ext.batch.layout.each"), Localisation.Get("ext.batch.layout.shared")] );
    _layout.SelectedIndex = 0;
    Controls.Add( _layout );
    _openAfter = new StratumCheck { Text = Localisation.Get("ext.batch.openafter"), Location = new Point( 14, 424 ), Size = new Size( 560, 22 ), Checked = true };
    Controls.Add( _openAfter );

    _build = new StratumButton { Text = Localisation.Get("ext.create"), Location = new Point( 584, 454 ), Size = new Size( 160, 30 ) };
    _build.Click += (_, _) => Build();
    Controls.Add( _build );

    _bar = new StratumProgressBar { Location = new Point( 14, 460 ), Size = new Size( 560, 18 ) };
    Controls.Add( _bar );
    _status = Label("", 14, 482 );
    _log = new StratumList { Location = new Point( 14, 502 ), Size = new Size( 730, 150 ) };
    Controls.Add( _log );

    Refresh();
  }

  /// <summary>
  /// If no mode is selected (index -1), this falls back to the first mode rather than indexing out
  /// of range.
  /// </summary>
  private BatchMode Mode => Modes[ Math.Max( 0, _modes.SelectedIndex ) ];

  public void AddPaths( IEnumerable<string> paths )
  {
    // The accepted extensions are compared in lowercase, so ".PNG" and ".png" both match.
    var accepts = Batch.Accepts( Mode );
    foreach (var x in paths)
      if (Directory.Exists( x ))
      {
        try
        {
          // Folders are searched recursively, but only files with an accepted extension are added,
          // and no more than 5000 per folder. Files given directly are added whatever their
          // extension, and Refresh counts them as skipped.
          foreach (var f in Directory.EnumerateFiles( x, "*", SearchOption.AllDirectories )
                                     .Where( f => accepts.Contains( Path.GetExtension( f ).ToLowerInvariant() ) ).Take( 5000 ))
            Add( f );
        }
        catch (Exception ex) { _log.Items.Add( "⚠ " + x + ": " + ex.Message ); }
      }
      else if (File.Exists( x )) Add( x );
    Refresh();
  }

  private void Add( string f )
  {
    // Duplicates are detected case-insensitively, so the same path typed with different casing is
    // listed only once.
    if (!_sources.Items.Cast<string>().Contains( f, StringComparer.OrdinalIgnoreCase )) _sources.Items.Add( f );
  }

  //  Recompute the status line (how many inputs are usable) and the control states.
  private void Refresh()
  {
    var accepts = Batch.Accepts( Mode );
    // Items added under another mode stay in the list when the mode changes, so some may no longer
    // be usable. For example, 10 items with 7 matching extensions gives usable 7 and skipped 3.
    var usable = _sources.Items.Cast<string>().Count( f => accepts.Contains( Path.GetExtension( f ).ToLowerInvariant() ) );
    var skipped = _sources.ItemCount - usable;
    _layout.Visible = Mode == BatchMode.PicturesToIcons;        //  only pictures → icons has choices
    _openAfter.Visible = Mode == BatchMode.GroupPictures;
    // The output folder and its Browse button are editable only when results are not saved next to
    // their sources.
    _outFolder.Enabled = _browse.Enabled = !_saveNextTo.Checked;
    var verb = Mode switch
               {
                 BatchMode.PicturesToIcons => Localisation.Get("ext.batch.verb.pictures"),
                 BatchMode.IconsToPictures => Localisation.Get("ext.batch.verb.icons"),
                 BatchMode.ProgramsToIcons => Localisation.Get("ext.batch.verb.programs"),
                 BatchMode.GroupPictures => Localisation.Get("ext.batch.verb.groups"),
                 _ => Localisation.Get("ext.batch.verb.pictures"),
               };
    // With the 7-of-10 example the button shows the count 7 and is enabled, and the status line
    // reports 3 skipped out of 10.
    _build.Text = usable == 0 ? Localisation.Get("ext.create")
                              : Mode == BatchMode.GroupPictures ? Localisation.Format("ext.create.groups", usable)
                                                                : Localisation.Format("ext.create.n", usable);
    _build.Enabled = usable > 0;
    _status.Text = skipped > 0 ? Localisation.Format("ext.batch.usable", skipped, _sources.ItemCount)
                       : usable > 0 ? (usable == 1 ? Localisation.Format("ext.batch.ready1", usable, verb) : Localisation.Format("ext.batch.readyn", usable, verb))
                                       : Localisation.Get("ext.batch.prompt");
  }

  private void AddFiles()
  {
    using var dlg = new OpenFileDialog { Multiselect = true };
    // The localised description goes straight before a pattern list such as "*.png;*.ico", so that
    // text has to end with the "|" separator for the filter to form valid pairs with the trailing
    // All-files entry.
    dlg.Filter = Localisation.Get("ext.batch.filter.files") + string.Join( ";", Batch.Accepts( Mode ).Select( x => "*" + x ) ) + "|All files (*.*)|*.*";
    if (dlg.ShowDialog( this ) == DialogResult.OK) AddPaths( dlg.FileNames );
  }

  private async void Build()
  {
    if (_cts is not null) { _cts.Cancel(); return; }                                  //  a second click cancels an in-flight build
    if (!_saveNextTo.Checked && string.IsNullOrWhiteSpace( _outFolder.Text ))
    {
      StratumMessageBox.Show( this, Localisation.Get("ext.batch.needfolder"), Text );
      return;
    }
    // A null output folder means save next to each source. Layout index 1 picks the minimal icon
    // set. _openAfter is passed even when it is hidden.
    var options = new Batch.Options( Mode, _saveNextTo.Checked ? null : _outFolder.Text.Trim(), _layout.SelectedIndex == 1 ? IconSets.WindowsMinimal : IconSets.Windows, _openAfter.Checked );
    // Every listed file is passed on, including ones Refresh counted as skipped.
    var files = _sources.Items.Cast<string>().ToList();
    _log.Items.Clear();
    _cts = new CancellationTokenSource();
    // The button label is saved here and restored in finally, because it shows the cancel text
    // while the build runs.
    var keep = _build.Text;
    _build.Text = Localisation.Get("ext.batch.cancel");
    _bar.Value = 0;
    try
    {
      var token = _cts.Token;
      // The progress callback runs on the worker thread, so BeginInvoke queues the bar and status
      // updates onto the UI thread without blocking the batch.
      var results = await Task.Run( () => Batch.Run( options, files, (d, of) => BeginInvoke( new Action( () =>
      {
        _bar.Maximum = of; _bar.Value = d; _status.Text = d + @" / " + of;
      } ) ), token ) );
      foreach (var r in results) _log.Items.Add( r );
      // Results are classified by their first character, as Batch writes them: ✓, ● and § count as
      // made, … as skipped, ✗ as failed. Anything else is logged but not counted.
      var made = results.Count( x => x.StartsWith( "✓" ) || x.StartsWith( "●" ) || x.StartsWith( "§" ) );
      var skipped = results.Count( x => x.StartsWith( "…" ) );
      var failed = results.Count( x => x.StartsWith( "✗" ) );
      _status.Text = Localisation.Format("ext.batch.summary", made, skipped, failed);
    }
    finally { _cts = null; _build.Text = keep; }
  }

  private StratumLabel Label( string t, int x, int y, bool bold = false )
  {
    var l = new StratumLabel { Text = t, Location = new Point( x, y ), AutoSize = true };
    // The bold font is derived from the form's own font, so it keeps the same family and size.
    if (bold) l.Font = new Font( Font, FontStyle.Bold );
    Controls.Add( l );
    return l;
  }

  private StratumButton Button( string t, int y, Action on )
  {
    // All side buttons share one column to the right of the source list and differ only in their
    // vertical position.
    var b = new StratumButton { Text = t, Location = new Point( 584, y ), Size = new Size( 160, 26 ) };
    b.Click += (_, _) => on();
    Controls.Add( b );
    return b;
  }
}
