/*
 * Assembly attributes (the project does not generate them): the test assembly may use the
 * program's internal types.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Copy2Call.Tests")]
