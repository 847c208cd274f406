// Core is the App's shared model; a few files name Core types without importing it.
global using JalriZa.Core;
