/*
 * Gives two possible provenances for a film base: Measured or Inferred.
 */
namespace Brasatro.Core.ColorTransform;

public enum FilmBaseProvenance
{ Measured, Inferred }
