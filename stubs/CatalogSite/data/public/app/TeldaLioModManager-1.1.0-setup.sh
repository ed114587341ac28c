#!/bin/sh
# Stand-in for the mod manager's 1.1.0 installer, served by the catalog stand-in for the self-update.
echo "TeldaLio Mod Manager 1.1.0 stand-in installer: nothing to install."
