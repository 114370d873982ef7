/*
 * Gives the dialogs that are built in code one shared look. Preparar styles a form, adds a
 * one-column, auto-sizing stack with a bold heading, and returns that stack. Callers then add
 * labels, the red status line, flat buttons and rows to the stack in the order they should appear.
 * BotonCancelar also sets the form's Cancel result and ties the Escape key to it.
 */
using DraveVio.Services;

namespace DraveVio.Forms;

/// <summary>
/// The look of the dialogs built in code, taken from LicenseForm: Segoe UI, a vertical stack
/// and flat coloured buttons.
/// </summary>
internal static class DialogStyle
{
    /// <summary>
    /// These colours are shared across the dialogs: AZUL for in-progress messages and secondary
    /// buttons, VERDE for accept buttons, ROJO for refusals, NARANJA for the false-alarm button.
    /// </summary>
    public static readonly Color AZUL = Color.FromArgb(59, 130, 246);
    public static readonly Color VERDE = Color.FromArgb(22, 163, 74);
    public static readonly Color ROJO = Color.FromArgb(220, 38, 38);
    public static readonly Color NARANJA = Color.FromArgb(234, 88, 12);

    /// <summary>
    /// Gives the form the dialog look and returns the stack its rows go into.
    /// </summary>
    public static TableLayoutPanel Preparar(Form form, string titulo, string encabezado)
    {
        form.Text = titulo;
        // With GrowAndShrink the window follows the size of the stack, and FixedDialog stops the
        // user from resizing it.
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.BackColor = Color.White;
        form.Font = new Font("Segoe UI", 10f);
        form.Padding = new Padding(30, 25, 30, 25);
        AppIcon.Apply(form);

        // The table has a single auto-size column, so each control added to it starts a new row,
        // from top to bottom.
        var stack = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Padding = new Padding(0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        stack.Controls.Add(new Label
        {
            Text = encabezado,
            Font = new Font("Segoe UI Semibold", 14f),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 15),
            MaximumSize = new Size(500, 0)
        });
        form.Controls.Add(stack);
        return stack;
    }

    /// <summary>
    /// Field caption with an 8-pixel bottom gap between it and the input below.
    /// </summary>
    public static Label Etiqueta(string texto) => new()
    {
        Text = texto, AutoSize = true, Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 0, 0, 8)
    };

    /// <summary>
    /// Red message line under the inputs, empty until something is refused.
    /// </summary>
    public static Label Estado() => new()
    {
        Text = "", AutoSize = true, ForeColor = ROJO, Font = new Font("Segoe UI", 9.5f),
        MaximumSize = new Size(500, 0), Margin = new Padding(0, 0, 0, 20)
    };

    /// <summary>
    /// Width defaults to 130. The 12-pixel right margin separates a button from the next control in
    /// a Fila.
    /// </summary>
    public static Button Boton(string texto, Color fondo, int ancho = 130)
    {
        var btn = new Button
        {
            Text = texto, Width = ancho, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = fondo,
            ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f), Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 12, 0)
        };
        // Removes the flat border so only the fill colour shows.
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }

    /// <summary>
    /// Grey button that closes the dialog with Cancel.
    /// </summary>
    public static Button BotonCancelar(Form form, string texto = "Cancelar")
    {
        var btn = new Button
        {
            Text = texto, Width = 110, Height = 38, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(243, 244, 246), ForeColor = Color.FromArgb(55, 65, 81),
            Font = new Font("Segoe UI", 10f), Cursor = Cursors.Hand
        };
        // Unlike Boton, this button keeps a light grey border so it stays visible on the white
        // form.
        btn.FlatAppearance.BorderColor = Color.FromArgb(209, 213, 219);
        // Zero margin because the shown callers always put this button last in its row.
        btn.Margin = new Padding(0);
        // DialogResult is set before Close, so a caller of ShowDialog gets Cancel.
        btn.Click += (s, e) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
        // Pressing Escape clicks this button.
        form.CancelButton = btn;
        return btn;
    }

    /// <summary>
    /// WrapContents false keeps every control on one line. The 15-pixel bottom margin spaces the
    /// row from the next one.
    /// </summary>
    public static FlowLayoutPanel Fila(params Control[] controles)
    {
        var fila = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 0, 0, 15)
        };
        fila.Controls.AddRange(controles);
        return fila;
    }
}
