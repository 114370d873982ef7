/*
 * Holds one eas_eventos row together with its door and article fields. EmpresaInfo and the
 * four-state TrayStatus enum are kept alongside it.
 */
namespace DraveVio.Models;

/// <summary>
/// A row of eas_eventos plus the door and article data joined by GetEventos.
/// </summary>
public class EasEvento
{
    /// <summary>
    /// Key passed to UpdateEventoAccion and GetAlertaId.
    /// </summary>
    public long Codigo { get; set; }
    public int EquipoCodigo { get; set; }
    public string Epc { get; set; } = "";
    public string Sku { get; set; } = "";
    public int Response { get; set; }
    public DateTime TimestampEvento { get; set; }
    public int Estado { get; set; }
    /// <summary>
    /// 0 pendiente, 1 resuelta, 2 falsa alarma.
    /// </summary>
    public int Accion { get; set; }
    public string Nota { get; set; } = "";
    public DateTime? AccionTimestamp { get; set; }
    public int AlertaId { get; set; }
    public DateTime CreatedAt { get; set; }

    public string PuertaNombre { get; set; } = "";
    public string ArticuloNombre { get; set; } = "";
    /// <summary>
    /// File name that EventDetailForm combines with PicsPath; an empty name shows no photo.
    /// </summary>
    public string ArticuloImagen { get; set; } = "";
    public int ArticuloCodigo { get; set; }
}

public class EmpresaInfo
{
    public int Codigo { get; set; }
    public string Nombre { get; set; } = "";
    public string RutaFotos { get; set; } = "";
    /// <summary>
    /// When this is empty, EventDetailForm marks the event locally without closing the alert.
    /// </summary>
    public string Servidor { get; set; } = "";
}

public enum TrayStatus { OK, Warning, Error, Disabled }
