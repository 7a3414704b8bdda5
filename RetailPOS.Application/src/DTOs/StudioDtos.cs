namespace RetailPOS.Application.DTOs;

// ══════════════════════════════════════════════════════════════════════════════
// Outbound DTOs de la API del Studio.
//
// `Rows` se envía en el orden de `Columns` (vector posicional), listo para
// tabular sin dependencias.
// ══════════════════════════════════════════════════════════════════════════════

/// <summary>Resultado del RUN: el dataset posicional con sus conteos, rango y advertencias.</summary>
/// <param name="Columns">Columnas del dataset.</param>
/// <param name="Rows">Filas posicionales, alineadas a <see cref="Columns"/>.</param>
/// <param name="SourceRowCount">Filas maestro devueltas por la fuente.</param>
/// <param name="DetailRowCount">Renglones de detalle en el dataset.</param>
/// <param name="Truncated">true si se alcanzó el tope del dataset.</param>
/// <param name="From">Inicio del rango efectivo.</param>
/// <param name="To">Fin del rango efectivo.</param>
/// <param name="Warnings">Advertencias del run.</param>
public record StudioResultDto(
    IReadOnlyList<StudioColumnOutDto> Columns,
    IReadOnlyList<StudioRowOutDto> Rows,
    int SourceRowCount,
    int DetailRowCount,
    bool Truncated,
    DateTime From,
    DateTime To,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Contexto de ejecución que aporta el llamador.
/// </summary>
/// <param name="Language">Idioma de la interfaz del run ("en"/"es").</param>
/// <param name="AllowSensitive">true si el usuario autorizó datos sensibles.</param>
/// <param name="BusinessType">Giro del negocio.</param>
/// <param name="Country">País del negocio.</param>
public record StudioRunContextDto(
    string? Language,
    bool AllowSensitive,
    string? BusinessType,
    string? Country);

// ── Diseños guardados ─────────────────────────────────────────────────────────
//
// `Definition` viaja como StudioReportDefinition, el record tipado del diseño.

/// <summary>Resumen para listados y diálogos del Studio (sin la definición).</summary>
/// <param name="Id">Identificador del diseño.</param>
/// <param name="Name">Nombre del diseño.</param>
/// <param name="Folder">Carpeta/categoría de presentación; null = raíz.</param>
/// <param name="Description">Descripción opcional; null si no tiene.</param>
/// <param name="SourceId">Id de la fuente que alimenta el diseño; null si no tiene.</param>
/// <param name="IsFavorite">true si el diseño está marcado como favorito.</param>
/// <param name="CurrentVersion">Versión más reciente.</param>
/// <param name="ModifiedAt">Último guardado; null si no lo hay.</param>
public record StudioDesignSummaryDto(
    int Id,
    string Name,
    string? Folder,
    string? Description,
    string? SourceId,
    bool IsFavorite,
    int CurrentVersion,
    DateTime? ModifiedAt);

/// <summary>Diseño completo: resumen + definición tipada (para abrirlo en el editor).</summary>
/// <param name="Id">Identificador del diseño.</param>
/// <param name="Name">Nombre del diseño.</param>
/// <param name="Folder">Carpeta/categoría; null = raíz.</param>
/// <param name="IsFavorite">true si el diseño está marcado como favorito.</param>
/// <param name="CurrentVersion">Versión más reciente.</param>
/// <param name="Definition">Definición tipada del reporte.</param>
public record StudioDesignDto(
    int Id,
    string Name,
    string? Folder,
    bool IsFavorite,
    int CurrentVersion,
    StudioReportDefinition Definition);

/// <summary>Una versión del diseño (solo metadatos).</summary>
/// <param name="Version">Número de versión.</param>
/// <param name="SavedAt">Momento del guardado.</param>
/// <param name="SavedBy">Usuario que guardó; null si no aplica.</param>
public record StudioDesignVersionDto(int Version, DateTime SavedAt, string? SavedBy);
