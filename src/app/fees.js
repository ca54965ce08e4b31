// CY 2026 Medicare ground ambulance fee schedule (national rules) and the estimate computed from them.
var AmbulanceFees = {
    conversionFactor: 286.64,
    mileageRate: 9.21,
    levels: {
        A0428: { name: "BLS non-emergency", rvu: 1.00 },
        A0429: { name: "BLS emergency", rvu: 1.60 },
        A0426: { name: "ALS1 non-emergency", rvu: 1.20 },
        A0427: { name: "ALS1 emergency", rvu: 1.90 },
        A0433: { name: "ALS2", rvu: 2.75 },
        A0434: { name: "Specialty care transport", rvu: 3.25 },
        A0432: { name: "Paramedic intercept", rvu: 1.75 }
    },

    // level: a key of levels; area: "urban", "rural" or "superRural"; gpci and miles: numbers or the fields' text.
    estimate: function (level, area, gpci, miles) {
        function number(value) { return String(value).trim() === "" ? NaN : Number(value); }
        function cents(value) { return Math.round(value * 100) / 100; }
        var g = number(gpci), m = number(miles);
        if (!(m >= 0)) return { error: "Enter the loaded miles: a number, 0 or more." };
        if (!(g > 0)) return { error: "Enter the practice-expense GPCI of the pick-up locality: a number above 0." };
        var rural = area !== "urban", addOn = rural ? 1.03 : 1.02;
        var base = cents(this.conversionFactor * this.levels[level].rvu * (0.30 + 0.70 * g) * addOn * (area === "superRural" ? 1.226 : 1));
        var paidMiles = rural ? Math.min(m, 17) * 1.5 + Math.max(m - 17, 0) : m;
        var mileage = cents(paidMiles * this.mileageRate * addOn);
        var total = cents(base + mileage), medicare = cents(total * 0.8);
        return { base: base, mileage: mileage, total: total, medicare: medicare, patient: cents(total - medicare) };
    }
};
if (typeof module !== "undefined") module.exports = AmbulanceFees;
