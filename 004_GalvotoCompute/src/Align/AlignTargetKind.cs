/*
 * Names the kinds of target an alignment acts on: tags, section boxes, model elements.
 */
namespace Galvoto.Compute.Align;

public enum AlignTargetKind { Tag, SectionBox, ModelElement }
