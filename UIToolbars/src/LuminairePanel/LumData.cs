/*
 * Plain mutable holder for a luminaire's Guid and nullable text details, with no behavior or
 * validation of its own.
 */
#nullable enable
using System;
using System.ComponentModel;
using DomainData.DrawingEntity;

namespace UIToolbars.LuminairePanel
{
    public class LumData
    {
        public Guid Id { get; set; }
        public string? Label { get; set; }
        public string? Catalog { get; set; }
        public string? Description { get; set; }
        public string? Manufacturer { get; set; }
        public string? LLF { get; set; }
    }
}
