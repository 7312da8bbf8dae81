"""IfcOpenShell model check, started by the viewer's IfcOpenShellModelCheckTool.

Usage: python3 ifcos_model_check.py <source.ifc> <run-id>
Reads the IFC file read-only with IfcOpenShell and prints one JSON report on standard output
(contract 1: runId, tool, engine, source, counts, metrics, findings). A file IfcOpenShell
cannot read ends the script with exit code 2 and the reason on standard error.
"""
import datetime
import hashlib
import json
import os
import sys
import time
import tracemalloc

import ifcopenshell

TOOL_VERSION = "1.0.0"


def metric(key, label, value, detail, attention=False):
    return {"key": key, "label": label, "value": value, "detail": detail,
            "tone": "attention" if attention else "normal"}


def finding(severity, code, title, detail, count):
    return {"severity": severity, "code": code, "title": title, "detail": detail, "count": count}


def main(source, run_id):
    started = time.perf_counter()
    tracemalloc.start()
    with open(source, "rb") as stream:
        sha256 = hashlib.sha256(stream.read()).hexdigest()
    try:
        model = ifcopenshell.open(source)
    except Exception as error:
        print(f"IfcOpenShell kan het bestand niet lezen: {error}", file=sys.stderr)
        return 2

    entities = list(model)
    products = model.by_type("IfcProduct")
    with_representation = [product for product in products if product.Representation is not None]
    elements_without = [product for product in products
                        if product.is_a("IfcElement") and product.Representation is None]

    representation_types = {}
    for product in with_representation:
        for representation in product.Representation.Representations or ():
            kind = representation.RepresentationType or "onbekend"
            representation_types[kind] = representation_types.get(kind, 0) + 1
    triangles = sum(len(face_set.CoordIndex or ()) for face_set in model.by_type("IfcTriangulatedFaceSet"))

    points = [point.Coordinates for point in model.by_type("IfcCartesianPoint") if len(point.Coordinates) == 3]
    for point_list in model.by_type("IfcCartesianPointList3D"):
        points.extend(point_list.CoordList)
    if points:
        low = [min(point[axis] for point in points) for axis in range(3)]
        high = [max(point[axis] for point in points) for axis in range(3)]
        bbox = " × ".join(f"{high[axis] - low[axis]:.2f}" for axis in range(3))
    else:
        bbox = "—"

    global_ids = {}
    for product in products:
        global_ids[product.GlobalId] = global_ids.get(product.GlobalId, 0) + 1
    missing_ids = global_ids.pop(None, 0) + global_ids.pop("", 0)
    duplicate_ids = sum(count for count in global_ids.values() if count > 1)
    unnamed = sum(1 for product in products if not product.Name)

    coverage = 100.0 * len(with_representation) / len(products) if products else 0.0
    _, peak_memory = tracemalloc.get_traced_memory()
    duration = time.perf_counter() - started
    size = os.path.getsize(source)

    metrics = [
        metric("schema", "Schema", model.schema, "FILE_SCHEMA uit de IFC-header"),
        metric("entities", "Entiteiten", f"{len(entities):,}", "alle instanties in de DATA-sectie"),
        metric("products", "Producten", f"{len(products):,}", "IfcProduct en subtypen", not products),
        metric("withoutRepresentation", "Zonder geometrie", f"{len(products) - len(with_representation):,}",
               "producten zonder Representation", len(with_representation) < len(products)),
        metric("geometryCoverage", "Geometriedekking", f"{coverage:.1f}%",
               f"{len(with_representation):,} van {len(products):,} producten", coverage < 100.0),
        metric("geometry", "Representaties", f"{sum(representation_types.values()):,}",
               ", ".join(f"{kind} {count:,}" for kind, count in sorted(representation_types.items())) or "geen"),
        metric("triangles", "Driehoeken", f"{triangles:,}", "CoordIndex van IfcTriangulatedFaceSet"),
        metric("bbox", "Omhullende", bbox, "bereik van de cartesische punten in lokale coördinaten, zonder plaatsingen"),
        metric("identity", "GlobalId", f"{len(global_ids):,} uniek",
               f"{duplicate_ids:,} dubbel, {missing_ids:,} ontbrekend", duplicate_ids > 0 or missing_ids > 0),
        metric("sourceFile", "Bronbestand", f"{size / 1048576:.1f} MB", os.path.basename(source)),
        metric("memory", "Geheugen", f"{peak_memory / 1048576:.1f} MB", "piek van Python-allocaties (tracemalloc)"),
        metric("duration", "Duur", f"{duration:.2f} s", "lezen en controleren"),
    ]

    findings = []
    if not products:
        findings.append(finding("error", "no-products", "Geen producten", "Het model bevat geen IfcProduct.", 1))
    if duplicate_ids:
        findings.append(finding("error", "duplicate-globalid", "Dubbele GlobalId",
                                "Producten delen een GlobalId.", duplicate_ids))
    if missing_ids:
        findings.append(finding("error", "missing-globalid", "GlobalId ontbreekt",
                                "Producten zonder GlobalId.", missing_ids))
    if elements_without:
        findings.append(finding("warning", "element-without-representation", "Element zonder geometrie",
                                "IfcElement zonder Representation.", len(elements_without)))
    if unnamed:
        findings.append(finding("warning", "product-without-name", "Product zonder naam",
                                "IfcProduct zonder Name.", unnamed))

    outcome = ("fail" if any(item["severity"] == "error" for item in findings)
               else "warning" if findings else "pass")
    report = {
        "contract": 1,
        "runId": run_id,
        "tool": {"version": TOOL_VERSION},
        "engine": {"name": "IfcOpenShell", "version": ifcopenshell.version},
        "source": {"fileName": os.path.basename(source), "sha256": sha256, "bytes": size},
        "generatedUtc": datetime.datetime.now(datetime.timezone.utc).isoformat(),
        "outcome": outcome,
        "summary": f"{len(findings)} bevinding(en)" if findings else "Geen bevindingen",
        "counts": {"entities": len(entities), "products": len(products),
                   "withRepresentation": len(with_representation)},
        "metrics": metrics,
        "findings": findings,
    }
    json.dump(report, sys.stdout, indent=2)
    return 0


if __name__ == "__main__":
    if len(sys.argv) != 3:
        print("Gebruik: ifcos_model_check.py <bron.ifc> <run-id>", file=sys.stderr)
        sys.exit(1)
    sys.exit(main(sys.argv[1], sys.argv[2]))
