/*
 * CivilComponentKind is the name the 013 and 003 civil files give the member-kind enum; it is the
 * same 22 kinds as CivilKind (019), so the name stands for CivilKind across the assembly.
 */
global using CivilComponentKind = CadQuantityTakeoffToolbox.Features.Civil.CivilKind;
